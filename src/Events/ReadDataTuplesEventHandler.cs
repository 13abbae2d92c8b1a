/*
 * Signature for handlers of the data-set read progress events.
 */
namespace IXSALIA.Journal.TDO200.Communication.Events
{
    public delegate void ReadDataTuplesEventHandler(object sender, ReadDataTuplesEventArgs args);
}
