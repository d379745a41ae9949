/*
 * Lists the commands None, DataUpload and DataDownload; None, at 0, is the default.
 */
namespace OfflineObjects.Constants
{
    enum KSDelegateTaskCommand
    {
        None,
        DataUpload,
        DataDownload
    }
}
