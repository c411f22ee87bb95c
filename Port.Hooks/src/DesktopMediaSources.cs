/*
 * Reports no media sources on desktop and logs a trace message on every call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Xna.Framework.Media;

namespace Port.Hooks;

public static class DesktopMediaSources
{
    public static IList<MediaSource> GetAvailableMediaSources()
    {
        Trace.TraceInformation("Desktop media library enumeration: no phone media sources are available.");
        // Returns an empty array rather than null, so callers can loop over it without a null
        // check.
        return Array.Empty<MediaSource>();
    }
}
