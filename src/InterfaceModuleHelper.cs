using System;
using System.IO;
using System.Reflection;

namespace ExternalIntegration.ExternalIntegratorHelper.GeneralUse
{
    public static class InterfaceModuleHelper
    {
        #region Public Methods

        /// <summary>
        /// Loads the plug-in assembly at path, relative to the program's folder, and creates the type
        /// of that full name as T. A missing file or type throws an exception that names it.
        /// </summary>
        public static T CreateInterface<T>(string path, string name)
        {
            var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, path));
            var type = assembly.GetType(name) ?? throw new TypeLoadException($"Type {name} was not found in {path}.");

            return (T)Activator.CreateInstance(type);
        }

        #endregion
    }
}
