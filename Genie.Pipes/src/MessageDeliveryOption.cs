/*
 * A send mode that is passed as its integer value to the native send call.
 */
namespace Genie.Pipes
{
    public enum MessageDeliveryOption
    {
        HangIfBusy = 0,
        SkipIfBusy = 1,
    }
}
