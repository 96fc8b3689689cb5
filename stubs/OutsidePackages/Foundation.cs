// Stand-in for the outside packages RENBEVIA.Foundation.General and RENBEVIA.Foundation.TaskExtension.
using System;
using System.Threading.Tasks;
using RENBEVIA.Foundation.Logger;

namespace RENBEVIA.Foundation.General
{
    public abstract class AppBaseException : Exception
    {
        protected AppBaseException(string message) : base(message)
        {
        }
    }
}

namespace RENBEVIA.Foundation.TaskExtension
{
    public static class EventHandlerExtension
    {
        public static void InvokeAsFireAndForget<T>(this EventHandler<T> eventHandler, object sender, T args)
        {
            Task.Run(() =>
            {
                try
                {
                    eventHandler(sender, args);
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            });
        }
    }
}
