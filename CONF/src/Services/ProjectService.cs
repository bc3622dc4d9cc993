/*
 * A single, lazily created instance storing the open project's state: a loaded flag, a saved flag
 * and the document's file name. The properties only store and return their values, so callers must
 * keep them consistent with each other.
 */
namespace CONF.Services
{
    public class ProjectService
    {
        private static ProjectService model = null;
        private static readonly object sync = new object();
        private bool documentLoaded;
        private bool documentSaved;
        private string fileName;

        private ProjectService()
        {
        }

        public static ProjectService GetService()
        {
            // The outer test avoids the lock once the instance exists. The inner test keeps two
            // racing threads from each building an instance.
            if (ReferenceEquals(model, null))
            {
                lock (sync)
                {
                    if (ReferenceEquals(model, null))
                    {
                        model = new ProjectService();
                    }
                }
            }
            return model;
        }

        public bool DocumentLoaded
        {
            get
            {
                return this.documentLoaded;
            }
            set
            {
                this.documentLoaded = value;
            }
        }

        public bool DocumentSaved
        {
            get
            {
                return this.documentSaved;
            }
            set
            {
                this.documentSaved = value;
            }
        }

        public string DocumentName
        {
            get
            {
                return this.fileName;
            }
            set
            {
                this.fileName = value;
            }
        }
    }
}
