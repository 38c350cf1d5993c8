using System.Web.UI;

namespace CustomControls
{
    /// <summary>
    /// Extends IStateManager with SetDirty, so implementers must also supply every view-state
    /// member.
    /// </summary>
    public interface IStateManagedItem : IStateManager
    {
        /// <summary>
        /// Notifies the control that the internal state of the items it manages has changed.
        ///  This allows the control to regenerate the UI of the items appropriately the next time it is rendered.
        /// </summary>
        void SetDirty();
    }
}
