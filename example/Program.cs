// Plays the host: the package runtime and its designer, which load the task on Windows, can't be
// had here, so this program does their part with the stand-in in stubs/.
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.SqlServer.Dts.Runtime;
using Microsoft.SqlServer.Dts.Runtime.Design;

namespace Evdelia.SqlServer.Dts.Tasks.Example
{
    /// <summary>
    /// Runs one CompressFileTask. Arguments: Property=Value sets a task property, User::Name=Value
    /// puts a variable into the package, and --edit opens the task's editor first.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var task = new CompressFileTask();
            var taskHost = new TaskHost(task);
            var variableDispenser = new VariableDispenser();
            bool edit = false;

            foreach (string arg in args)
            {
                int equals = arg.IndexOf('=');
                if (arg == "--edit")
                {
                    edit = true;
                }
                else if (equals < 1)
                {
                    Console.Error.WriteLine("Unknown argument '{0}': use --edit, Property=Value or User::Name=Value.", arg);
                    return 1;
                }
                else if (arg.Substring(0, equals).Contains("::"))
                {
                    variableDispenser.Add(arg.Substring(0, equals), arg.Substring(equals + 1));
                }
                else
                {
                    // The value is converted to the property's type, as the runtime does with a
                    // property set from its command line.
                    DtsProperty property = taskHost.Properties[arg.Substring(0, equals)];
                    TypeConverter converter = TypeDescriptor.GetConverter(property.GetValue(taskHost).GetType());
                    property.SetValue(taskHost, converter.ConvertFromInvariantString(arg.Substring(equals + 1)));
                }
            }

            if (edit)
            {
                Edit(taskHost);
            }

            var connections = new Connections();
            var componentEvents = new ConsoleEvents();
            DTSExecResult result = task.Validate(connections, variableDispenser, componentEvents, null);
            if (result == DTSExecResult.Success)
            {
                result = task.Execute(connections, variableDispenser, componentEvents, null, null);
            }
            Console.WriteLine("Result: {0}", result);
            return result == DTSExecResult.Success ? 0 : 1;
        }

        /// <summary>
        /// Does what the designer does when the task is opened: creates the editor that the
        /// DtsTask attribute names and shows its view as a modal dialog with the task's icon.
        /// </summary>
        private static void Edit(TaskHost taskHost)
        {
            Type taskType = taskHost.InnerObject.GetType();
            var attribute = (DtsTaskAttribute)Attribute.GetCustomAttribute(taskType, typeof(DtsTaskAttribute));
            var ui = (IDtsTaskUI)Activator.CreateInstance(Type.GetType(attribute.UITypeName, true));
            ui.Initialize(taskHost, new ServiceContainer());

            using (Stream icon = taskType.Assembly.GetManifestResourceStream(attribute.IconResource))
            using (var view = (Form)ui.GetView())
            {
                view.Icon = new Icon(icon);
                view.ShowDialog();
            }
        }
    }

    /// <summary>
    /// Prints each event that the task raises.
    /// </summary>
    internal class ConsoleEvents : IDTSComponentEvents
    {
        public void FireError(int errorCode, string subComponent, string description, string helpFile, int helpContext)
        {
            Console.WriteLine("Error: {0}: {1}", subComponent, description);
        }

        public void FireInformation(int informationCode, string subComponent, string description, string helpFile, int helpContext, ref bool fireAgain)
        {
            Console.WriteLine("Information: {0}: {1}", subComponent, description);
        }
    }
}
