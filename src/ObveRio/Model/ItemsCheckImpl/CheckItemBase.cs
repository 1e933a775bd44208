/*
 * Contract every check follows: a start message, a result message, and StartCheck returning the
 * outcome as an int.
 */
using ObveRio.Utility;

namespace ObveRio.Model.ItemsCheckImpl
{
    public abstract class CheckItemBase
    {
        protected string _contentMsg;

        public abstract string StartCheckMsg { get; }
        public abstract string ContentMsg { get; set; }
        public abstract int StartCheck();

        /// <summary>
        /// Does nothing by default; checks that need application details override it.
        /// </summary>
        public virtual void SetupAppInfo(ApplicationInfo appInfo)
        {
        }
    }
}
