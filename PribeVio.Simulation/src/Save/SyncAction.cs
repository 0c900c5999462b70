/*
 * Lists sync actions for saves; None is zero and therefore the default value.
 */
namespace PribeVio.Simulation.Save
{
    public enum SyncAction { None, Upload, Download, DeleteLocal, RenameLocal, Conflict }
}
