/*
 * Platform-neutral analytics contract: send an event by id alone, with one named value, or with
 * several.
 */
using System.Collections.Generic;

namespace ExpApp
{
    public interface IFirebaseAnalyticsHelper
    {
        void SendEvent(string eventId);
        void SendEvent(string eventId, string paramName, string value);
        void SendEvent(string eventId, IDictionary<string, string> parameters);
    }
}
