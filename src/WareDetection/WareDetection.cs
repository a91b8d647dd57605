/*
 * Declares a detector returning a list of wares, each yielding one Detection result.
 */
using System.Collections.Generic;

namespace GarleTro.WareDetection
{
    public interface IWare
    {
        Detection Get();
    }

    public interface IWareDetector
    {
        List<IWare> Detect();
    }
}
