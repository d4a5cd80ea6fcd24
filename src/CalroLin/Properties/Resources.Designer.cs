// Strongly typed access to Resources.resx, in the shape that Visual Studio's ResXFileCodeGenerator gives it.

namespace CalroLin.Properties
{
    internal class Resources
    {
        private static System.Resources.ResourceManager resourceMan;

        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null) resourceMan = new System.Resources.ResourceManager("CalroLin.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static System.Drawing.Bitmap logo => (System.Drawing.Bitmap)ResourceManager.GetObject("logo");
    }
}
