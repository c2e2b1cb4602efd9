using System;

namespace Torvozo.Helpers.Generics
{
    /// <summary>
    /// The one instance of T, created on first use (thread-safe). The toolkit's MyInstance
    /// singletons are kept here.
    /// </summary>
    public static class Singleton<T> where T : class
    {
        private static readonly object _lock = new object();
        private static T _instance;

        public static T GetInstance(Func<T> create)
        {
            if (_instance == null)
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = create();
                    }
                }
            }
            return _instance;
        }
    }
}
