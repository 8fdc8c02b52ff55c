using System;
using System.Runtime.InteropServices;

namespace ValneMex.Native
{
    /// <summary>
    /// http://msdn.microsoft.com/en-us/library/dd391692.aspx
    /// </summary>
    [ComImport]
    [Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ITaskbarList3
    {
        // ITaskbarList
        
        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/dd391692(v=VS.85).aspx
        /// </summary>
        void HrInit();

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/dd391558(v=VS.85).aspx
        /// </summary>
        /// <param name="hWnd"></param>
        void AddTab(IntPtr hWnd);

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/dd391559(v=VS.85).aspx
        /// </summary>
        /// <param name="hWnd"></param>
        void DeleteTab(IntPtr hWnd);

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/dd391555(v=VS.85).aspx
        /// </summary>
        /// <param name="hWnd"></param>
        void ActivateTab(IntPtr hWnd);

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/dd391560(v=VS.85).aspx
        /// </summary>
        /// <param name="hWnd"></param>
        void SetActiveAlt(IntPtr hWnd);

        // ITaskbarList2
         
        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/dd391633(v=VS.85).aspx
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="fFullscreen"></param>
        void MarkFullscreenWindow(IntPtr hWnd, int fFullscreen);

        // ITaskbarList3

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/dd391685(v=VS.85).aspx
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="ullCompleted"></param>
        /// <param name="ullTotal"></param>
        void SetProgressValue(IntPtr hWnd, ulong ullCompleted, ulong ullTotal);

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/dd391687(v=VS.85).aspx
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="tbpFlags"></param>
        void SetProgressState(IntPtr hWnd, TBPFLAG tbpFlags);

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/dd391691(v=VS.85).aspx
        /// </summary>
        /// <param name="hWndTab"></param>
        /// <param name="hWndMDI"></param>
        void RegisterTab(IntPtr hWndTab, IntPtr hWndMDI);

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/dd391696(v=VS.85).aspx
        /// </summary>
        /// <param name="hWndTab"></param>
        void UnregisterTab(IntPtr hWndTab);

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/dd391693(v=VS.85).aspx
        /// </summary>
        /// <param name="hWndTab"></param>
        /// <param name="hWndInsertBefore"></param>
        void SetTabOrder(IntPtr hWndTab, IntPtr hWndInsertBefore);

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/dd391699(v=VS.85).aspx
        /// </summary>
        /// <param name="hWndTab"></param>
        /// <param name="hWndMDI"></param>
        /// <param name="tbatFlags"></param>
        void SetTabActive(IntPtr hWndTab, IntPtr hWndMDI, uint tbatFlags);

        /// <summary>
        /// Adds thumbnail toolbar buttons (pButtons points to cButtons THUMBBUTTON structures).
        /// </summary>
        void ThumbBarAddButtons(IntPtr hWnd, uint cButtons, IntPtr pButtons);

        /// <summary>
        /// Updates thumbnail toolbar buttons (pButtons points to cButtons THUMBBUTTON structures).
        /// </summary>
        void ThumbBarUpdateButtons(IntPtr hWnd, uint cButtons, IntPtr pButtons);

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/dd391700(v=VS.85).aspx
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="himl"></param>
        void ThumbBarSetImageList(IntPtr hWnd, IntPtr himl);

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/dd391702(v=VS.85).aspx
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="hIcon"></param>
        /// <param name="pszDescription"></param>
        void SetOverlayIcon(IntPtr hWnd, IntPtr hIcon, string pszDescription);

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/dd391704(v=VS.85).aspx
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="pszTip"></param>
        void SetThumbnailTooltip(IntPtr hWnd, string pszTip);

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/dd391706(v=VS.85).aspx
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="prcClip"></param>
        void SetThumbnailClip(IntPtr hWnd, IntPtr prcClip);
    }

    /// <summary>
    /// http://msdn.microsoft.com/en-us/library/dd391697.aspx
    /// </summary>
    public enum TBPFLAG
    {
        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/dd391698.aspx
        /// </summary>
        TBPF_NOPROGRESS = 0,

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/dd391698.aspx
        /// </summary>
        TBPF_INDETERMINATE = 0x1,

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/dd391698.aspx
        /// </summary>
        TBPF_NORMAL = 0x2,

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/dd391698.aspx
        /// </summary>
        TBPF_ERROR = 0x4,

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/dd391698.aspx
        /// </summary>
        TBPF_PAUSED = 0x8,
    }

    /// <summary>
    /// http://msdn.microsoft.com/en-us/library/dd391703.aspx
    /// </summary>
	public enum THUMBBUTTONMASK
    {
        /// <summary>
        /// iBitmap is valid.
        /// </summary>
        THB_BITMAP = 0x00000001,

        /// <summary>
        /// hIcon is valid.
        /// </summary>
        THB_ICON = 0x00000002,

        /// <summary>
        /// szTip is valid.
        /// </summary>
        THB_TOOLTIP = 0x00000004,

        /// <summary>
        /// dwFlags is valid.
        /// </summary>
        THB_FLAGS = 0x00000008
	}

    /// <summary>
    /// http://msdn.microsoft.com/en-us/library/dd391701.aspx
    /// </summary>
	public enum THUMBBUTTONFLAGS
	{
		/// <summary>
		/// The button is enabled.
		/// </summary>
        THBF_ENABLED = 0x00000000,

		/// <summary>
		/// The button is disabled.
		/// </summary>
		THBF_DISABLED = 0x00000001,

		/// <summary>
		/// The thumbnail is dismissed when the button is clicked.
		/// </summary>
		THBF_DISMISSONCLICK = 0x00000002,

		/// <summary>
		/// No button border is drawn.
		/// </summary>
		THBF_NOBACKGROUND = 0x00000004,

		/// <summary>
		/// The button is hidden.
		/// </summary>
		THBF_HIDDEN = 0x00000008,

		/// <summary>
		/// The button is shown but not interactive.
		/// </summary>
		THBF_NONINTERACTIVE = 0x00000010
	}
}
