namespace CodeJotter.Properties
{
    /// <summary>
    /// A strongly-typed resource class, for looking up the bitmaps in Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        /// <summary>
        /// Returns the cached ResourceManager instance used by this class.
        /// </summary>
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                { resourceMan = new global::System.Resources.ResourceManager("CodeJotter.Properties.Resources", typeof(Resources).Assembly); }
                return resourceMan;
            }
        }

        /// <summary>
        /// The icon OnPaint draws on breakpoint lines.
        /// </summary>
        internal static global::System.Drawing.Bitmap BreakpointIcon
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("BreakpointIcon"); }
        }
    }
}
