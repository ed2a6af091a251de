// Stand-in for RhinoCommon's application, command, plug-in and input types (Rhino can't be had
// here): only the members the plug-in calls (../shared/rhino-api.md). The host in stubs/Rhino
// registers the commands and runs them against the one active document.
using System;
using System.Collections.Generic;
using Rhino.Commands;
using Rhino.DocObjects;

namespace Rhino
{
    public static class RhinoApp
    {
        internal static readonly Dictionary<string, Command> Commands = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

        public static void WriteLine(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>
        /// Runs each command name in the script, Rhino's English-name prefix "_" allowed. False
        /// when a name is unknown or a command throws.
        /// </summary>
        public static bool RunScript(string script, bool echo)
        {
            foreach (string name in (script ?? string.Empty).Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (RunCommand(name) == null) return false;
            }
            return true;
        }

        public static void Wait()
        {
        }

        /// <summary>The command's result, or null when it is unknown or throws.</summary>
        internal static Result? RunCommand(string name)
        {
            if (!Commands.TryGetValue(name.TrimStart('_'), out Command command))
            {
                WriteLine("Unknown command: " + name);
                return null;
            }
            try
            {
                Result result = command.Run(RhinoDoc.ActiveDoc);
                WriteLine("Command " + command.EnglishName + ": " + result);
                return result;
            }
            catch (Exception ex)
            {
                WriteLine("Command " + command.EnglishName + " failed: " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }
    }
}

namespace Rhino.Commands
{
    public enum Result
    {
        Success,
        Cancel,
        Nothing,
        Failure
    }

    public enum RunMode
    {
        Interactive
    }

    public abstract class Command
    {
        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
    }
}

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime
    {
        WhenNeeded,
        AtStartup
    }

    public enum LoadReturnCode
    {
        Success,
        ErrorShowDialog
    }

    public abstract class PlugIn
    {
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
    }
}

namespace Rhino.Input
{
    public static class RhinoGet
    {
        /// <summary>Reads an object id typed at the host's prompt; a blank line cancels.</summary>
        public static Result GetOneObject(string prompt, bool acceptNothing, ObjectType filter, out ObjRef rhObject)
        {
            rhObject = null;
            RhinoApp.WriteLine(prompt + " (object id):");
            string line = Console.ReadLine();
            if (string.IsNullOrWhiteSpace(line)) return Result.Cancel;
            if (!Guid.TryParse(line.Trim(), out Guid id)) return Result.Failure;
            rhObject = new ObjRef(RhinoDoc.ActiveDoc, id);
            return Result.Success;
        }
    }
}
