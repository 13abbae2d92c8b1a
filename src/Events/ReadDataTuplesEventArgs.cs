/*
 * Carries read progress for ReadDataTuples; TDO200 passes received tuples divided by expected
 * tuples, so 1 means done.
 */
using System;

namespace IXSALIA.Journal.TDO200.Communication.Events
{
    public class ReadDataTuplesEventArgs : EventArgs
    {
        public readonly double RelativeAmountOfReadDataTuplesInPercent;

        public ReadDataTuplesEventArgs(double relativeAmountOfReadDataTuplesInPercent)
        {
            RelativeAmountOfReadDataTuplesInPercent = relativeAmountOfReadDataTuplesInPercent;
        }
    }
}
