/*
 * Declares a lookup returning a last play time for a given path and key.
 */
using System;

namespace GarleTro.WareDetection
{
    public interface ILastPlayHintDiscoverer
    {
        DateTime GetLastPlayTime(String path, String key);
    }
}
