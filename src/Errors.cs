namespace CymeDex.Yaml
{
    using System.Resources;

    /// <summary>
    /// The messages of the YAxxx errors, kept in Errors.resx.
    /// </summary>
    internal static class Errors
    {
        static ResourceManager s_resourceManager;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (s_resourceManager == null)
                    s_resourceManager = new ResourceManager("CymeDex.Yaml.Errors", typeof(Errors).Assembly);
                return s_resourceManager;
            }
        }
    }
}
