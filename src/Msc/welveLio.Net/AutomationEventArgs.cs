/*
 * Carries the JSON text of one event, raised through a connection, to its subscribers.
 */
using System;


namespace welveLio.Net
{
    public class AutomationEventArgs : EventArgs
    {
        readonly string jsonEvent;


        public AutomationEventArgs(string jsonEvent)
        {
            this.jsonEvent = jsonEvent;
        }


        public string JsonEvent => jsonEvent;
    }
}
