/*
 * Four named outcomes, fixed to the integer values 0 through 3.
 */
namespace UsbFriends
{
    internal enum SigmaOpenResult
    {
        /// <summary>
        /// Being zero, this is the enum's default value.
        /// </summary>
        NotInstalled = 0,
        Started = 1,
        Activated = 2,
        AlreadyRunning = 3,
    }
}
