// Stand-in for the package runtime (Microsoft.SqlServer.Dts.Runtime), which is a Windows host
// program: only the members that the task and its host's part call, doing the real work.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Microsoft.SqlServer.Dts.Runtime
{
    public enum DTSExecResult
    {
        Success,
        Failure
    }

    /// <summary>
    /// Marks a class as a task; the designer reads its icon and editor type from here.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DtsTaskAttribute : Attribute
    {
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string TaskContact { get; set; }
        public string IconResource { get; set; }
        public string UITypeName { get; set; }
    }

    /// <summary>
    /// The base class of every task that the runtime validates and runs.
    /// </summary>
    public abstract class Task
    {
        public virtual DTSExecResult Validate(Connections connections, VariableDispenser variableDispenser, IDTSComponentEvents componentEvents, IDTSLogging log)
        {
            return DTSExecResult.Success;
        }

        public virtual DTSExecResult Execute(Connections connections, VariableDispenser variableDispenser, IDTSComponentEvents componentEvents, IDTSLogging log, object transaction)
        {
            return DTSExecResult.Success;
        }
    }

    /// <summary>
    /// The package's connection managers; the task uses none.
    /// </summary>
    public class Connections
    {
    }

    /// <summary>
    /// Events a task raises to the runtime; the host hands in its own implementation.
    /// </summary>
    public interface IDTSComponentEvents
    {
        void FireError(int errorCode, string subComponent, string description, string helpFile, int helpContext);
        void FireInformation(int informationCode, string subComponent, string description, string helpFile, int helpContext, ref bool fireAgain);
    }

    public interface IDTSLogging
    {
    }

    public class Variable
    {
        public object Value { get; set; }

        internal int Locks;
    }

    /// <summary>
    /// The variables that one lock hands out, by position.
    /// </summary>
    public class Variables
    {
        private readonly Variable[] _items;

        internal Variables(params Variable[] items)
        {
            _items = items;
        }

        public Variable this[int index]
        {
            get { return _items[index]; }
        }

        /// <summary>
        /// Releases the locks that this collection holds.
        /// </summary>
        public void Unlock()
        {
            foreach (Variable item in _items)
            {
                item.Locks--;
            }
        }
    }

    /// <summary>
    /// Hands out the package's variables by name, such as User::SourcePath.
    /// </summary>
    public class VariableDispenser
    {
        private readonly Dictionary<string, Variable> _variables = new Dictionary<string, Variable>();

        /// <summary>
        /// Puts a variable into the package, as the host does when it loads one.
        /// </summary>
        public void Add(string name, object value)
        {
            _variables[name] = new Variable { Value = value };
        }

        public bool Contains(string variable)
        {
            return _variables.ContainsKey(variable);
        }

        public void LockOneForRead(string variable, ref Variables variables)
        {
            Variable found = Find(variable);
            found.Locks++;
            variables = new Variables(found);
        }

        /// <summary>
        /// Locks a variable for writing, as a later task does; the runtime waits for the read
        /// locks to be released, and this stand-in refuses at once instead.
        /// </summary>
        public void LockOneForWrite(string variable, ref Variables variables)
        {
            Variable found = Find(variable);
            if (found.Locks > 0)
            {
                throw new InvalidOperationException(string.Format("The variable '{0}' is locked for reading.", variable));
            }
            found.Locks++;
            variables = new Variables(found);
        }

        private Variable Find(string variable)
        {
            Variable found;
            if (!_variables.TryGetValue(variable, out found))
            {
                throw new KeyNotFoundException(string.Format("The variable '{0}' was not found.", variable));
            }
            return found;
        }
    }

    /// <summary>
    /// Holds a task in a package and exposes its public properties by name.
    /// </summary>
    public class TaskHost
    {
        public TaskHost(Task task)
        {
            InnerObject = task;
            Properties = new DtsProperties(task.GetType());
        }

        public Task InnerObject { get; private set; }

        public DtsProperties Properties { get; private set; }
    }

    public class DtsProperties
    {
        private readonly Type _taskType;

        internal DtsProperties(Type taskType)
        {
            _taskType = taskType;
        }

        public DtsProperty this[string name]
        {
            get
            {
                PropertyInfo property = _taskType.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                if (property == null)
                {
                    throw new KeyNotFoundException(string.Format("The task has no property '{0}'.", name));
                }
                return new DtsProperty(property);
            }
        }
    }

    /// <summary>
    /// One property of a hosted task, read and written through its TaskHost.
    /// </summary>
    public class DtsProperty
    {
        private readonly PropertyInfo _property;

        internal DtsProperty(PropertyInfo property)
        {
            _property = property;
        }

        public object GetValue(object o)
        {
            return _property.GetValue(((TaskHost)o).InnerObject, null);
        }

        public void SetValue(object o, object value)
        {
            _property.SetValue(((TaskHost)o).InnerObject, value, null);
        }
    }
}
