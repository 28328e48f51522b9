/*
 * Contract for an add-on's entry points: a default link, an embedded link, and embedded markup
 * built from name-value parameters.
 */
using System.Collections.Generic;

namespace EPiServer.LiveMonitor
{
    public interface IAddOnEndPoint
    {
        string GetDefaultLink();
        string GetEmbeddedLink();
        string GetEmbeddedMarkup(IDictionary<string, string> parameters);
    }
}
