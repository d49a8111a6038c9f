/*
 * Builds the tool's command tree with System.CommandLine and keeps each command, option and
 * argument in a field, so Program can bind handlers and read parsed values through the public
 * getters. The constructor calls four builders, each of which also creates and stores the options,
 * arguments or child commands it attaches, then adds the finished commands to the root. The root
 * holds run plus three groups whose children are set, list and verify; preview; and status detail.
 * Two small helpers build options and commands from plain parameters.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.IO;

public sealed partial class SyncCli
{
    private readonly RootCommand rootCommand;
    /// <summary>
    /// The null! initialisers hold only until the constructor's Create calls store the real
    /// objects.
    /// </summary>
    private Command runCommand = null!;
    private Command syncCommand = null!;
    private Command previewCommand = null!;
    private Command connectionCommand = null!;
    private Command setCommand = null!;
    private Command listCommand = null!;
    private Command verifyCommand = null!;
    private Command statusCommand = null!;
    private Command statusDetailCommand = null!;

    private Argument<string[]> tablesArgument = null!;
    private Option<string> profileOption = null!;
    private Option<bool> confirmOption = null!;
    private Option<bool> verboseOption = null!;
    private Option<int> pageSizeOption = null!;
    private Option<FileInfo> logFileOption = null!;
    private Option<string> nameOption = null!;
    private Option<string> connectionNameOption = null!;
    private Option<string> sourceOption = null!;
    private Option<string> targetOption = null!;
    private Option<string> connectionOption = null!;

    public SyncCli()
    {
        // Each Create call must run before its command is added to the root, since the getters
        // read fields those calls set.
        rootCommand = new RootCommand(StringResolver.ca(-557728833));
        SetRunCommand(CreateRunCommand());
        SetSyncCommand(CreateSyncCommand());
        SetConnectionCommand(CreateConnectionCommand());
        SetStatusCommand(CreateStatusCommand());
        // Commands are added in this order, which is the order help lists them.
        GetRootCommand().Subcommands.Add(GetRunCommand());
        GetRootCommand().Subcommands.Add(GetConnectionCommand());
        GetRootCommand().Subcommands.Add(GetSyncCommand());
        GetRootCommand().Subcommands.Add(GetStatusCommand());
    }

    public RootCommand GetRootCommand() => rootCommand;

    /// <summary>
    /// Getters are public so Program can attach actions and read values; setters are private, so
    /// only the builders below change the tree.
    /// </summary>
    public Command GetRunCommand() => runCommand;

    private void SetRunCommand(Command command) => runCommand = command;

    public Command GetSyncCommand() => syncCommand;

    private void SetSyncCommand(Command command) => syncCommand = command;

    public Command GetPreviewCommand() => previewCommand;

    private void SetPreviewCommand(Command command) => previewCommand = command;

    public Command GetConnectionCommand() => connectionCommand;

    private void SetConnectionCommand(Command command) => connectionCommand = command;

    public Command GetSetCommand() => setCommand;

    private void SetSetCommand(Command command) => setCommand = command;

    public Command GetListCommand() => listCommand;

    private void SetListCommand(Command command) => listCommand = command;

    public Command GetVerifyCommand() => verifyCommand;

    private void SetVerifyCommand(Command command) => verifyCommand = command;

    public Command GetStatusCommand() => statusCommand;

    private void SetStatusCommand(Command command) => statusCommand = command;

    public Command GetStatusDetailCommand() => statusDetailCommand;

    private void SetStatusDetailCommand(Command command) => statusDetailCommand = command;

    public Argument<string[]> GetTablesArgument() => tablesArgument;

    private void SetTablesArgument(Argument<string[]> argument) => tablesArgument = argument;

    public Option<string> GetProfileOption() => profileOption;

    private void SetProfileOption(Option<string> option) => profileOption = option;

    /// <summary>
    /// Program passes the negation of this flag to SetRunSchemaSync.
    /// </summary>
    public Option<bool> GetConfirmOption() => confirmOption;

    private void SetConfirmOption(Option<bool> option) => confirmOption = option;

    public Option<bool> GetVerboseOption() => verboseOption;

    private void SetVerboseOption(Option<bool> option) => verboseOption = option;

    public Option<int> GetPageSizeOption() => pageSizeOption;

    private void SetPageSizeOption(Option<int> option) => pageSizeOption = option;

    public Option<FileInfo> GetLogFileOption() => logFileOption;

    private void SetLogFileOption(Option<FileInfo> option) => logFileOption = option;

    public Option<string> GetNameOption() => nameOption;

    private void SetNameOption(Option<string> option) => nameOption = option;

    public Option<string> GetConnectionNameOption() => connectionNameOption;

    private void SetConnectionNameOption(Option<string> option) => connectionNameOption = option;

    public Option<string> GetSourceOption() => sourceOption;

    private void SetSourceOption(Option<string> option) => sourceOption = option;

    public Option<string> GetTargetOption() => targetOption;

    private void SetTargetOption(Option<string> option) => targetOption = option;

    public Option<string> GetConnectionOption() => connectionOption;

    private void SetConnectionOption(Option<string> option) => connectionOption = option;

    Command CreateStatusCommand()
    {
        // The detail command is stored before its parent is built so the parent can take it as its
        // only child.
        Command detailCommand = new(StringResolver.ca(-557728780));
        detailCommand.Description = StringResolver.ca(-557728799);
        SetStatusDetailCommand(detailCommand);

        return Command(StringResolver.ca(-557729020), StringResolver.ca(-557728974),
            null, null, new[] { GetStatusDetailCommand() });
    }

    Command CreateSyncCommand()
    {
        // Stored first so the group below can take it as its only child and Program can bind its
        // action later.
        Command innerCommand = new(StringResolver.ca(-557729662));
        innerCommand.Description = StringResolver.ca(-557729651);
        SetPreviewCommand(innerCommand);

        return Command(StringResolver.ca(-557729620), StringResolver.ca(-557729574),
            null, null, new[] { GetPreviewCommand() });
    }

    Command CreateConnectionCommand()
    {
        // Children are created and stored first, then gathered under one parent; list has no
        // options or arguments because its handler only reads the config folder.
        SetListCommand(Command("list", "List saved named connections and their source/dest connections", null, null, null));
        SetSetCommand(CreateSetCommand());
        SetVerifyCommand(CreateVerifyCommand());

        return Command(StringResolver.ca(-557729764), StringResolver.ca(-557729783),
            null, null, new[] { GetSetCommand(), GetListCommand(), GetVerifyCommand() });
    }

    Command CreateRunCommand()
    {
        // OneOrMore arity makes a run without table names a parse error, so no handler runs and
        // Main skips the banner.
        SetTablesArgument(new Argument<string[]>("tables") { Arity = ArgumentArity.OneOrMore, Description = "The tables to synchronise" });
        SetNameOption(Option<string>("--name", "-n", "The saved connection to use"));
        // Defaults apply when a flag is absent: profile dbo, batch 100000 rows, log mirrasql.log
        // resolved against the current directory.
        SetProfileOption(Option<string>("--profile", "-p", "The SQL schema to write into", () => "dbo"));
        // Boolean options are true when the flag is present and false otherwise.
        SetConfirmOption(Option<bool>("--yes", "-y", "Answer yes: skip the schema step"));
        SetVerboseOption(Option<bool>("--verbose", "-v", "Read only the rows changed since the last run"));
        SetPageSizeOption(Option<int>("--batch", "-b", "The page size", () => 100000));
        SetLogFileOption(Option<FileInfo>("--log", "-l", "The log file", () => new FileInfo("mirrasql.log")));

        return Command("run", "Synchronise tables from a saved connection",
            new Option[] { GetNameOption(), GetProfileOption(), GetConfirmOption(), GetVerboseOption(), GetPageSizeOption(), GetLogFileOption() },
            new Argument[] { GetTablesArgument() });
    }

    Command CreateSetCommand()
    {
        // Set and verify each get their own --name instance, and their handlers read through
        // GetConnectionNameOption and GetConnectionOption, not GetNameOption.
        SetConnectionNameOption(Option<string>("--name", "-n", "The connection's name"));
        SetSourceOption(Option<string>("--source", "-s", "The source connection string"));
        SetTargetOption(Option<string>("--dest", "-d", "The destination connection string"));

        return Command("set", "Save a named connection's source and destination",
            new Option[] { GetConnectionNameOption(), GetSourceOption(), GetTargetOption() });
    }

    Command CreateVerifyCommand()
    {
        SetConnectionOption(Option<string>("--name", "-n", "The connection's name"));

        return Command("verify", "Show a named connection's source and destination",
            new Option[] { GetConnectionOption() });
    }

    // ================================================================
    // Convenience constructors
    // ================================================================

    static Option<T> Option<T>(string name, string? alias, string? description = null,
        Func<T>? defaultValueFactory = null)
    {
        // The first string is the option's name; a non-empty alias adds a second way to type it,
        // such as --batch and -b.
        var opt = new Option<T>(name);
        if (!string.IsNullOrEmpty(description))
        {
            opt.Description = description;
        }

        if (!string.IsNullOrEmpty(alias))
        {
            opt.Aliases.Add(alias);
        }

        if (defaultValueFactory is not null)
        {
            // DefaultValueFactory receives a parse result; the lambda ignores it and calls the
            // parameterless factory, so each parse gets a fresh value such as a new FileInfo.
            opt.DefaultValueFactory = _ => defaultValueFactory();
        }

        return opt;
    }

    static Command Command(string name, string description,
        IEnumerable<Option>? options = null, IEnumerable<Argument>? arguments = null,
        IEnumerable<Command>? subcommands = null)
    {
        // Adds arguments, then options, then subcommands; each null collection is skipped, so list
        // gets nothing beyond its name and description.
        var cmd = new Command(name) { Description = description };

        if (arguments is not null)
        {
            foreach (var a in arguments)
            {
                cmd.Arguments.Add(a);
            }
        }

        if (options is not null)
        {
            foreach (var o in options)
            {
                cmd.Options.Add(o);
            }
        }

        if (subcommands is not null)
        {
            foreach (var s in subcommands)
            {
                cmd.Subcommands.Add(s);
            }
        }

        return cmd;
    }
}
