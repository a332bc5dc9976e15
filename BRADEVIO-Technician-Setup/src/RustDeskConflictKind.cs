/*
 * Enumerates the four kinds of RustDesk conflict: Service, Process, Profile and OtherBradevio.
 */
namespace AlnoLix
{
    internal enum RustDeskConflictKind
    {
        Service,
        Process,
        Profile,
        OtherBradevio
    }
}
