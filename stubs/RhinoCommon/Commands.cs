// Part of the stand-in for the CAD host's API (RhinoCommon): commands and how the host runs them.
using System.Reflection;

namespace Rhino.Commands
{
    public enum Result { Success, Nothing, Failure }

    public enum RunMode { Scripted }

    public abstract class Command
    {
        public abstract string EnglishName { get; }

        protected virtual string CommandContextHelpUrl => "";

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        /// <summary>
        /// The host's part: finds the Command subclass in the given plug-in assemblies whose
        /// EnglishName matches, creates it and runs it in a new document, scripted.
        /// </summary>
        public static Result Run(string englishName, params Assembly[] assemblies)
        {
            foreach (var type in assemblies.SelectMany(a => a.GetTypes()))
            {
                if (type.IsAbstract || !typeof(Command).IsAssignableFrom(type) || type.GetConstructor(Type.EmptyTypes) == null)
                    continue;
                var command = (Command)Activator.CreateInstance(type)!;
                if (command.EnglishName == englishName)
                    return command.RunCommand(new RhinoDoc(), RunMode.Scripted);
            }
            RhinoApp.WriteLine("Unknown command: " + englishName);
            return Result.Failure;
        }
    }
}
