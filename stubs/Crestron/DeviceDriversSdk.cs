// Stand-in for Crestron's device-driver SDK (Crestron.DeviceDrivers.SDK): the entry point, the
// embedded resources, the data-driven configuration controller, the reflected entity with its
// command, property and event tables, and the controller a host drives.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Crestron.DeviceDrivers.SDK
{
    public class DriverControllerCreationArgs
    {
        public DriverControllerCreationArgs(string driverDataDirectoryPath)
        {
            DriverDataDirectoryPath = driverDataDirectoryPath;
        }

        public string DriverDataDirectoryPath { get; }
    }

    public abstract class DriverController : IDisposable
    {
        public abstract void Dispose();
    }

    public abstract class DriverAssemblyEntryPoint
    {
        public abstract DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args);
    }

    public interface IDriverControllerLocalization { }

    /// <summary>The driver's embedded JSON definition and its loggers.</summary>
    public class DriverImplementationResources
    {
        private DriverImplementationResources(string json)
        {
            Json = json;
        }

        public string Json { get; }
        public DriverLogger InitLogger { get; } = new DriverLogger();
        public DriverLogger Logger { get; } = new DriverLogger();

        public static DriverImplementationResources FromCreationArgs(DriverControllerCreationArgs args, Type type, string resourceName)
        {
            using (var stream = type.Assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("Embedded resource '" + resourceName + "' not found in " + type.Assembly.GetName().Name);
                }
                using (var reader = new StreamReader(stream))
                {
                    return new DriverImplementationResources(reader.ReadToEnd());
                }
            }
        }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>Per-field messages keyed by configuration item id, and a general message.</summary>
    public class ConfigurationItemErrors
    {
        public ConfigurationItemErrors(IDictionary<string, string> itemErrors, string generalError)
        {
            ItemErrors = itemErrors ?? new Dictionary<string, string>();
            GeneralError = generalError;
        }

        public IDictionary<string, string> ItemErrors { get; }
        public string GeneralError { get; }
    }

    public class DataDrivenConfigurationControllerArgs
    {
        private DataDrivenConfigurationControllerArgs(string controllerId, IDictionary<string, string> itemTypes)
        {
            ControllerId = controllerId;
            ItemTypes = itemTypes;
        }

        public string ControllerId { get; }

        /// <summary>Configuration item ids and their types, as the driver's JSON lists them.</summary>
        public IDictionary<string, string> ItemTypes { get; }

        public static DataDrivenConfigurationControllerArgs FromResources(DriverControllerCreationArgs args, DriverImplementationResources resources, string controllerId)
        {
            var itemTypes = new Dictionary<string, string>();
            using (var document = JsonDocument.Parse(resources.Json))
            {
                foreach (var item in document.RootElement.GetProperty("configurationItems").EnumerateArray())
                {
                    itemTypes[item.GetProperty("id").GetString()] = item.GetProperty("type").GetString();
                }
            }
            return new DataDrivenConfigurationControllerArgs(controllerId, itemTypes);
        }
    }

    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction
        {
            Apply,
            Clear
        }

        private readonly DataDrivenConfigurationControllerArgs _args;

        protected DataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args)
        {
            _args = args;
        }

        /// <summary>
        /// Types the text a host entered per configuration item (an integer item becomes a long)
        /// and applies it. Items left empty are left out.
        /// </summary>
        public ConfigurationItemErrors Apply(IDictionary<string, string> entered)
        {
            var values = new Dictionary<string, DriverEntityValue?>();
            var errors = new Dictionary<string, string>();
            foreach (var item in _args.ItemTypes)
            {
                if (!entered.TryGetValue(item.Key, out string text) || string.IsNullOrEmpty(text))
                    continue;
                if (item.Value != "integer")
                    values[item.Key] = new DriverEntityValue(text);
                else if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long number))
                    values[item.Key] = new DriverEntityValue(number);
                else
                    errors[item.Key] = "A whole number is required";
            }
            if (errors.Count > 0)
                return new ConfigurationItemErrors(errors, "Invalid configuration. Please check your input.");
            return ApplyConfiguration(ApplyConfigurationAction.Apply, values);
        }

        public ConfigurationItemErrors Clear()
        {
            return ApplyConfiguration(ApplyConfigurationAction.Clear, new Dictionary<string, DriverEntityValue?>());
        }

        protected abstract ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, IDictionary<string, DriverEntityValue?> values);
    }

    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> _apply;

        public DelegateDataDrivenConfigurationController(
            DataDrivenConfigurationControllerArgs args,
            Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply)
            : base(args)
        {
            _apply = apply;
        }

        protected override ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, IDictionary<string, DriverEntityValue?> values)
        {
            return _apply(action, null, values);
        }
    }

    /// <summary>A command an entity runs by id.</summary>
    public abstract class DriverEntityCommand
    {
        public abstract object Execute(object[] arguments);
    }

    internal sealed class MethodCommand : DriverEntityCommand
    {
        private readonly object _target;
        private readonly MethodInfo _method;

        public MethodCommand(object target, MethodInfo method)
        {
            _target = target;
            _method = method;
        }

        public override object Execute(object[] arguments)
        {
            var parameters = _method.GetParameters();
            var values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                values[i] = i < arguments.Length
                    ? Convert.ChangeType(arguments[i], parameters[i].ParameterType, CultureInfo.InvariantCulture)
                    : (parameters[i].HasDefaultValue ? parameters[i].DefaultValue : null);
            }
            return _method.Invoke(_target, BindingFlags.DoNotWrapExceptions, null, values, null);
        }
    }

    /// <summary>Base of the extension executors: runs an entity command found by id.</summary>
    public abstract class ExtensionCommandExecutor : DriverEntityCommand
    {
        private readonly Func<string, DriverEntityCommand> _getCommand;
        private readonly DriverLogger _logger;

        protected ExtensionCommandExecutor(Func<string, DriverEntityCommand> getCommand, DriverLogger logger)
        {
            _getCommand = getCommand;
            _logger = logger;
        }

        protected bool RunCommand(string commandId, object[] arguments)
        {
            var command = commandId == null ? null : _getCommand(commandId);
            if (command == null)
            {
                _logger.Log(LogEntryLevel.ERROR, "Unknown command: " + commandId);
                return false;
            }
            command.Execute(arguments);
            return true;
        }
    }

    /// <summary>Runs the command that its first argument names, with the remaining arguments.</summary>
    public class ExtensionDoCommandExecutor : ExtensionCommandExecutor
    {
        public ExtensionDoCommandExecutor(Func<string, DriverEntityCommand> getCommand, DriverLogger logger)
            : base(getCommand, logger) { }

        public override object Execute(object[] arguments)
        {
            return RunCommand(arguments[0] as string, arguments.Skip(1).ToArray());
        }
    }

    /// <summary>Sets property x (first argument) by running command setX with the value as text.</summary>
    public class ExtensionSetPropertyValueExecutor : ExtensionCommandExecutor
    {
        public ExtensionSetPropertyValueExecutor(Func<string, DriverEntityCommand> getCommand, DriverLogger logger)
            : base(getCommand, logger) { }

        public override object Execute(object[] arguments)
        {
            string propertyId = (string)arguments[0];
            object value = arguments.Length > 1 ? arguments[1] : null;
            string text = value is bool flag ? (flag ? "1" : "0") : Convert.ToString(value, CultureInfo.InvariantCulture);
            string commandId = "set" + char.ToUpperInvariant(propertyId[0]) + propertyId.Substring(1);
            return RunCommand(commandId, new object[] { text });
        }
    }

    /// <summary>The extension UI definition found in a driver's data folder.</summary>
    public class UiDefinitionProperty
    {
        private const string FileName = "UiDefinition.json";

        private UiDefinitionProperty(string json)
        {
            Json = json;
        }

        public string Json { get; }

        public static UiDefinitionProperty LoadFromDirectoryIfExists(string directory, DriverLogger logger, LogEntryLevel level)
        {
            string path = Path.Combine(directory ?? "", FileName);
            if (!File.Exists(path))
            {
                logger.Log(level, "No UI definition at " + path);
                return null;
            }
            return new UiDefinitionProperty(File.ReadAllText(path));
        }

        public override string ToString()
        {
            return Json;
        }
    }

    /// <summary>An event the driver registers at run time and raises itself.</summary>
    public class ManuallyRaisedEventInstance
    {
        public ManuallyRaisedEventInstance(string id, DriverEntityEventDefinition definition, DriverEntityEventMetadata metadata)
        {
            Id = id;
            Definition = definition;
            Metadata = metadata;
        }

        public string Id { get; }
        public DriverEntityEventDefinition Definition { get; }
        public DriverEntityEventMetadata Metadata { get; }
        internal Action<DriverEntityEvent> Raised { get; set; }

        public void RaiseEvent(DriverEntityValue value)
        {
            Raised?.Invoke(new DriverEntityEvent(Id, value));
        }
    }

    /// <summary>
    /// An entity whose commands come from its [EntityCommand] methods and whose properties come
    /// from its [EntityProperty] properties (id: the name with its first letter lowered), plus
    /// what it registers itself.
    /// </summary>
    public abstract class ReflectedAttributeDriverEntity : IDisposable
    {
        private readonly object _tablesLock = new object();
        private readonly Dictionary<string, DriverEntityCommand> _commands = new Dictionary<string, DriverEntityCommand>();
        private readonly Dictionary<string, Func<object>> _properties = new Dictionary<string, Func<object>>();
        private readonly Dictionary<string, ManuallyRaisedEventInstance> _events = new Dictionary<string, ManuallyRaisedEventInstance>();

        protected ReflectedAttributeDriverEntity(string controllerId)
        {
            ControllerId = controllerId;
            const BindingFlags members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (var method in GetType().GetMethods(members))
            {
                var command = method.GetCustomAttribute<EntityCommandAttribute>();
                if (command != null)
                    _commands[command.Id] = new MethodCommand(this, method);
            }
            foreach (var property in GetType().GetProperties(members))
            {
                if (property.IsDefined(typeof(EntityPropertyAttribute)))
                    _properties[char.ToLowerInvariant(property.Name[0]) + property.Name.Substring(1)] = () => property.GetValue(this);
            }
        }

        public string ControllerId { get; }

        public event Action<string, DriverEntityValue> PropertyChanged;
        public event Action<DriverEntityEvent> EventRaised;
        public event Action DefinitionChanged;

        public DriverEntityCommand GetCommand(string id)
        {
            lock (_tablesLock)
            {
                return _commands.TryGetValue(id, out var command) ? command : null;
            }
        }

        public DriverEntityValue? GetPropertyValue(string id)
        {
            Func<object> getter;
            lock (_tablesLock)
            {
                if (!_properties.TryGetValue(id, out getter))
                    return null;
            }
            object value = getter();
            switch (value)
            {
                case null: return null;
                case string text: return new DriverEntityValue(text);
                case bool flag: return new DriverEntityValue(flag);
                case int number: return new DriverEntityValue(number);
                case long number: return new DriverEntityValue(number);
                default: return new DriverEntityValue(value.ToString());
            }
        }

        protected void AddProperty(object owner, string id, object value)
        {
            lock (_tablesLock)
            {
                _properties[id] = () => value;
            }
        }

        protected void AddCommand(object owner, string id, DriverEntityCommand command)
        {
            lock (_tablesLock)
            {
                _commands[id] = command;
            }
        }

        protected void AddEvent(object owner, string id, ManuallyRaisedEventInstance instance)
        {
            lock (_tablesLock)
            {
                _events[id] = instance;
            }
            instance.Raised = RaiseEntityEvent;
        }

        protected void RemoveEvent(string id)
        {
            lock (_tablesLock)
            {
                if (_events.Remove(id, out var instance))
                    instance.Raised = null;
            }
        }

        protected void NotifyPropertyChanged(string id, DriverEntityValue value)
        {
            PropertyChanged?.Invoke(id, value);
        }

        protected void RaiseEntityEvent(DriverEntityEvent entityEvent)
        {
            EventRaised?.Invoke(entityEvent);
        }

        protected void RaiseDefinitionChangedEvent()
        {
            DefinitionChanged?.Invoke();
        }

        public virtual void Dispose() { }
    }

    public class ConfigurableDriverEntity
    {
        public ConfigurableDriverEntity(string controllerId, ReflectedAttributeDriverEntity entity, DataDrivenConfigurationController configurationController)
        {
            ControllerId = controllerId;
            Entity = entity;
            ConfigurationController = configurationController;
        }

        public string ControllerId { get; }
        public ReflectedAttributeDriverEntity Entity { get; }
        public DataDrivenConfigurationController ConfigurationController { get; }
    }

    /// <summary>What a host drives: configuration, commands by id, property reads and events.</summary>
    public class DispatchingDeviceController : DriverController
    {
        private readonly ConfigurableDriverEntity _root;

        public DispatchingDeviceController(ConfigurableDriverEntity root, DriverControllerCreationArgs args, IDriverControllerLocalization localization)
        {
            _root = root;
        }

        public event Action<DriverEntityEvent> EventRaised
        {
            add { _root.Entity.EventRaised += value; }
            remove { _root.Entity.EventRaised -= value; }
        }

        public event Action<string, DriverEntityValue> PropertyChanged
        {
            add { _root.Entity.PropertyChanged += value; }
            remove { _root.Entity.PropertyChanged -= value; }
        }

        public event Action DefinitionChanged
        {
            add { _root.Entity.DefinitionChanged += value; }
            remove { _root.Entity.DefinitionChanged -= value; }
        }

        public ConfigurationItemErrors ApplyConfiguration(IDictionary<string, string> items)
        {
            return _root.ConfigurationController.Apply(items);
        }

        public ConfigurationItemErrors ClearConfiguration()
        {
            return _root.ConfigurationController.Clear();
        }

        public object RunCommand(string commandId, params object[] arguments)
        {
            var command = _root.Entity.GetCommand(commandId);
            if (command == null)
                throw new ArgumentException("Unknown command: " + commandId);
            return command.Execute(arguments);
        }

        public DriverEntityValue? GetPropertyValue(string propertyId)
        {
            return _root.Entity.GetPropertyValue(propertyId);
        }

        public override void Dispose()
        {
            _root.Entity.Dispose();
        }
    }
}

namespace Crestron.DeviceDrivers.SDK.Identification
{
    // Makes the namespace that the driver imports resolvable; nothing in it is called.
    internal static class NamespaceMarker { }
}

namespace Crestron.DeviceDrivers.SDK.Protocol
{
    internal static class NamespaceMarker { }
}

namespace Crestron.DeviceDrivers.SDK.Sockets
{
    internal static class NamespaceMarker { }
}
