/*
 * A single, lazily created instance whose Data holds one object of any type, shared by every
 * caller of GetService.
 */
namespace CONF.Services
{
    public class ClipboardService
    {
        private static ClipboardService model = null;
        private static readonly object sync = new object();

        private ClipboardService()
        {
        }

        public static ClipboardService GetService()
        {
            // The unlocked test skips locking once the instance exists. The test inside the lock
            // stops two threads from both creating one.
            if (ReferenceEquals(model, null))
            {
                lock (sync)
                {
                    if (ReferenceEquals(model, null))
                    {
                        model = new ClipboardService();
                    }
                }
            }
            return model;
        }

        public object Data { get; set; }
    }
}
