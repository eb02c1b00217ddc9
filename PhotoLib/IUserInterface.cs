/*
 * Lets code signal the start and end of processing with two messages.
 */
namespace PhotoLib
{
    public interface IUserInterface
    {
        void BeginProcessing(string message1, string message2);
        void EndProcessing(string message1, string message2);
    }
}
