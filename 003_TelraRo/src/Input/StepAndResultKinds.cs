/*
 * Internal enums naming step states and success-or-failure result kinds.
 */
namespace Input
{
    internal enum StepKind
    {
        Initial,
        Ready,
        Active,
        Paused,
        Done
    }

    internal enum ResultKind
    {
        Success,
        Failure
    }
}
