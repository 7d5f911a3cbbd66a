// Stands in for MvvmCross: the container that the app and the platform's setup register into.
using MvvmCross.IoC;

namespace MvvmCross
{
    public static class Mvx
    {
        public static MvxIoCContainer IoCProvider { get; } = new MvxIoCContainer();
    }
}
