// Stand-in for XLabs.Forms.Controls.PopupLayout (XLabs.Forms is not served by NuGet): written from the
// app's callers, with only the members they use.
using Xamarin.Forms;

namespace XLabs.Forms.Controls
{
    /// <summary>
    /// A page's content with room for one popup shown over it. Both sit in the one cell of a grid,
    /// the popup last, so it lies on top; while shown it is part of the page's element tree.
    /// </summary>
    [ContentProperty("Content")]
    public class PopupLayout : Grid
    {
        private View m_content;
        private View m_popup;

        public View Content
        {
            get { return m_content; }
            set
            {
                if (m_content != null)
                {
                    Children.Remove(m_content);
                }
                m_content = value;
                if (m_content != null)
                {
                    Children.Insert(0, m_content);
                }
            }
        }

        /// <summary>
        /// Shows the view over the content, in place of any popup already shown.
        /// </summary>
        public void ShowPopup(View popup)
        {
            DismissPopup();
            m_popup = popup;
            Children.Add(m_popup);
        }

        public void DismissPopup()
        {
            if (m_popup != null)
            {
                Children.Remove(m_popup);
                m_popup = null;
            }
        }
    }
}
