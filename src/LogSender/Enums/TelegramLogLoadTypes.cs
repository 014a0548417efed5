/*
 * Log delivery form: one archive (0) or a file list.
 */
namespace Brarovo.Front.Api.TallaRel.LogSender.Enums
{
    public enum TelegramLogLoadTypes
    {
        Archive = 0,
        FileList
    }
}
