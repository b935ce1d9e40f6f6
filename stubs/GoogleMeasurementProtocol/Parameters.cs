// Replacement for the GoogleMeasurementProtocol package (not served here): the hit parameters
// that Velretra.Base sends, each under its Measurement Protocol name.
using System.Globalization;

namespace GoogleMeasurementProtocol.Parameters
{
    public abstract class Parameter
    {
        protected Parameter(string value)
        {
            Value = value;
        }

        public abstract string Name { get; }
        public string Value { get; }
    }
}

namespace GoogleMeasurementProtocol.Parameters.User
{
    public class ClientId : Parameter
    {
        public ClientId(string value) : base(value) { }
        public override string Name => "cid";
    }
}

namespace GoogleMeasurementProtocol.Parameters.General
{
    public class DataSource : Parameter
    {
        public DataSource(string value) : base(value) { }
        public override string Name => "ds";
    }
}

namespace GoogleMeasurementProtocol.Parameters.Session
{
    public class UserAgentOverride : Parameter
    {
        public UserAgentOverride(string value) : base(value) { }
        public override string Name => "ua";
    }
}

namespace GoogleMeasurementProtocol.Parameters.AppTracking
{
    public class ApplicationName : Parameter
    {
        public ApplicationName(string value) : base(value) { }
        public override string Name => "an";
    }

    public class ApplicationId : Parameter
    {
        public ApplicationId(string value) : base(value) { }
        public override string Name => "aid";
    }

    public class ApplicationVersion : Parameter
    {
        public ApplicationVersion(string value) : base(value) { }
        public override string Name => "av";
    }
}

namespace GoogleMeasurementProtocol.Parameters.SystemInfo
{
    public class UserLanguage : Parameter
    {
        public UserLanguage(string value) : base(value) { }
        public override string Name => "ul";
    }

    public class ScreenResolution : Parameter
    {
        public ScreenResolution(string value) : base(value) { }
        public override string Name => "sr";
    }
}

namespace GoogleMeasurementProtocol.Parameters.CustomDimensions
{
    public class CustomDimension : Parameter
    {
        private readonly byte _index;

        public CustomDimension(string value, byte index) : base(value)
        {
            _index = index;
        }

        public override string Name => "cd" + _index;
    }
}

namespace GoogleMeasurementProtocol.Parameters.EventTracking
{
    public class EventCategory : Parameter
    {
        public EventCategory(string value) : base(value) { }
        public override string Name => "ec";
    }

    public class EventAction : Parameter
    {
        public EventAction(string value) : base(value) { }
        public override string Name => "ea";
    }

    public class EventLabel : Parameter
    {
        public EventLabel(string value) : base(value) { }
        public override string Name => "el";
    }

    public class EventValue : Parameter
    {
        public EventValue(int value) : base(value.ToString(CultureInfo.InvariantCulture)) { }
        public override string Name => "ev";
    }
}
