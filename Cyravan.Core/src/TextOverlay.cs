/*
 * Places a caption on the timeline, with End computed as Start plus Duration.
 */
using System;

namespace Cyravan.Core;

public sealed record TextOverlay(TimeSpan Start, TimeSpan Duration, Caption Caption)
{
    public TimeSpan End => Start + Duration;
}
