// Stand-in for the Rhino program (Rhino can't be had here): a console host that loads a plug-in
// assembly, registers its commands and runs the command lines typed at its prompt against one
// document, listing the document's objects after each command in place of a viewport.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace RhinoHost
{
    public static class Host
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: Rhino.exe PLUGIN.dll");
                return 2;
            }

            if (!LoadPlugIn(Assembly.LoadFrom(Path.GetFullPath(args[0]))))
                return 1;

            while (true)
            {
                Console.Write("Command: ");
                string line = Console.ReadLine();
                if (line == null || line.Trim().Equals("Exit", StringComparison.OrdinalIgnoreCase))
                    return 0;
                if (line.Trim().Length == 0)
                    continue;
                RhinoApp.RunScript(line.Trim(), true);
                PrintObjects(RhinoDoc.ActiveDoc);
            }
        }

        /// <summary>
        /// Opens a new active document, creates the assembly's plug-in and calls its OnLoad, then
        /// creates and registers every command it holds by English name.
        /// </summary>
        public static bool LoadPlugIn(Assembly assembly)
        {
            RhinoDoc.ActiveDoc = new RhinoDoc();
            RhinoApp.Commands.Clear();
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Types that need an assembly missing here (WPF under Mono) are left out.
                types = ex.Types.Where(t => t != null).ToArray();
            }
            types = types.Where(t => t.IsPublic && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToArray();

            foreach (Type type in types.Where(t => typeof(PlugIn).IsAssignableFrom(t)))
            {
                string errorMessage = null;
                var plugIn = (PlugIn)Activator.CreateInstance(type);
                if (plugIn.Load(ref errorMessage) != LoadReturnCode.Success)
                {
                    Console.WriteLine("Plug-in " + type.FullName + " failed to load: " + errorMessage);
                    return false;
                }
            }

            foreach (Type type in types.Where(t => typeof(Command).IsAssignableFrom(t)))
            {
                var command = (Command)Activator.CreateInstance(type);
                RhinoApp.Commands[command.EnglishName] = command;
            }
            Console.WriteLine("Commands: " + string.Join(", ", RhinoApp.Commands.Keys));
            return true;
        }

        private static void PrintObjects(RhinoDoc doc)
        {
            var objects = doc.Objects.ToList();
            Console.WriteLine("Document objects: " + objects.Count);
            foreach (var rhinoObject in objects)
            {
                var points = rhinoObject.Geometry.Points.ToList();
                string box = points.Count == 0 ? "empty" :
                    new Point3d(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)) + " .. " +
                    new Point3d(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z));
                int layerIndex = rhinoObject.Attributes.LayerIndex;
                string layer = layerIndex >= 0 && layerIndex < doc.Layers.Count ? doc.Layers[layerIndex].Name : "?";
                Console.WriteLine("  " + rhinoObject.Id + " | " + rhinoObject.Attributes.Name + " | " + layer + " | " +
                    rhinoObject.Geometry.GetType().Name + " | " + box);
            }
        }
    }
}
