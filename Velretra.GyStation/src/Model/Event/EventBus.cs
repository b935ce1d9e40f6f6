using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Velretra.GyStation.Model.Event
{
    /// <summary>
    /// Passes events between the parts of the process; one instance is shared by all of them.
    /// </summary>
    public class EventBus
    {
        private readonly Subject<object> _events = new Subject<object>();

        public void Post(object ev)
        {
            _events.OnNext(ev);
        }

        public IObservable<T> AsObservable<T>()
        {
            return _events.OfType<T>();
        }
    }

    /// <summary>
    /// The settings were changed and saved.
    /// </summary>
    public class SettingsUpdatedEvent
    {
    }

    /// <summary>
    /// The user asked the resident program to exit.
    /// </summary>
    public class ExitStationRequestedEvent
    {
    }
}
