/*
 * Minimal IStateManagedItem base: only TrackViewState changes anything, setting the flag that
 * IsTrackingViewState reports; SetDirty and LoadViewState do nothing.
 */
using System.Web.UI;

namespace CustomControls
{
    public abstract class StateManagedItem : IStateManagedItem
    {
        private bool _isTrackingViewState;

        public void SetDirty()
        {
        }

        public bool IsTrackingViewState
        {
            get { return _isTrackingViewState; }
        }

        public void LoadViewState(object state)
        {
        }

        public object SaveViewState()
        {
            return null;
        }

        /// <summary>
        /// Nothing in this class clears the flag, so tracking stays on once started.
        /// </summary>
        public void TrackViewState()
        {
            _isTrackingViewState = true;
        }
    }
}
