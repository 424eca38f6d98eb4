// Stand-in for Crestron's device-driver entity model (Crestron.DeviceDrivers.EntityModel and the
// SDK's attributes): values, events, labels, metadata and logging, holding what they are given.
using System;
using System.Globalization;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>A text, whole-number or true/false value that crosses between driver and host.</summary>
    public struct DriverEntityValue
    {
        private readonly object _value;

        public DriverEntityValue(string value) { _value = value; }
        public DriverEntityValue(long value) { _value = value; }
        public DriverEntityValue(bool value) { _value = value; }

        public T GetValue<T>()
        {
            return (T)Convert.ChangeType(_value, typeof(T), CultureInfo.InvariantCulture);
        }

        public override string ToString()
        {
            return Convert.ToString(_value, CultureInfo.InvariantCulture) ?? "";
        }
    }
}

namespace Crestron.DeviceDrivers.EntityModel
{
    using Crestron.DeviceDrivers.EntityModel.Data;

    public class DriverEntityEvent
    {
        public DriverEntityEvent(string id, DriverEntityValue value)
        {
            Id = id;
            Value = value;
        }

        public string Id { get; }
        public DriverEntityValue Value { get; }
    }

    public class DriverEntityLocalizedString
    {
        public DriverEntityLocalizedString(string text, string localizationKey)
        {
            Text = text;
            LocalizationKey = localizationKey;
        }

        public string Text { get; }
        public string LocalizationKey { get; }
    }

    public class DriverEntityEventDefinition
    {
        public DriverEntityEventDefinition(string valueType, DriverEntityLocalizedString label)
        {
            ValueType = valueType;
            Label = label;
        }

        public string ValueType { get; }
        public DriverEntityLocalizedString Label { get; }
    }

    public class DriverEntityEventMetadata
    {
        public DriverEntityEventMetadata(bool programmable, string category)
        {
            Programmable = programmable;
            Category = category;
        }

        public bool Programmable { get; }
        public string Category { get; }
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Logging
{
    public enum LogEntryLevel
    {
        DEBUG,
        ERROR
    }

    /// <summary>Writes driver log entries to the console.</summary>
    public class DriverLogger
    {
        public void Log(LogEntryLevel level, string message)
        {
            Console.Out.WriteLine("[" + level + "] " + message);
        }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EntityPropertyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EntityPropertyMetadataAttribute : Attribute
    {
        public bool ExtensionUiProperty { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EntityCommandAttribute : Attribute
    {
        public string Id { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class EntityParameterAttribute : Attribute
    {
        public object DefaultValue { get; set; }
        public bool OptionalParameter { get; set; }
    }

    [AttributeUsage(AttributeTargets.Event)]
    public sealed class EntityEventAttribute : Attribute
    {
        public string Id { get; set; }
        public string FriendlyName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Event)]
    public sealed class EntityEventMetadataAttribute : Attribute
    {
        public bool Programmable { get; set; }
    }
}
