// Stand-in for the back-office server: the base of the services whose objects an object pad lists and
// shows (the transactions' service derives from it).
using System;

namespace Torvozo.Services
{
    public enum ObjectFunctionEnum
    {
        Modify
    }

    public abstract class ObjectPadServiceManager
    {
        /// <summary>The objects the pad lists.</summary>
        public abstract ShortView[] GetShortViews(LoginView login);

        public abstract ShortView GetShortView(LoginView login, string id);

        public abstract object GetFullView(LoginView login, string id);

        public abstract ValidationView GetObjectRight(LoginView login, ShortView shortView, ObjectFunctionEnum objectFunction);
    }
}
