/*
 * Base contract for log senders, exposing only a name.
 */
namespace Brarovo.Front.Api.TallaRel.LogSender
{
    internal interface ILogSender
    {
        string Name { get; }
    }
}
