namespace Remote_Drive_Manager.Properties
{
    /// <summary>The manager's images (Resources.resx: placeholder art in src/Resources).</summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("Remote_Drive_Manager.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static global::System.Drawing.Icon RemoteDrive
        {
            get { return (global::System.Drawing.Icon)ResourceManager.GetObject("RemoteDrive"); }
        }

        internal static global::System.Drawing.Bitmap remotedrive_img
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("remotedrive_img"); }
        }
    }
}
