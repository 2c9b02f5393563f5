/*
 * Creates objects by type name through reflection, loading a DLL from the application folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;

namespace Common
{
    public static class ChannelFactory
    {     
        /// <summary>
        /// Prefers Proxies.dll when present, e.g. "ThinDataService" becomes
        /// Proxies.ThinDataServiceProxy.ThinDataServiceClient, and otherwise uses
        /// DataServices.ThinDataService from DataServices.dll. If the type is not found, GetType
        /// returns null and Activator throws.
        /// </summary>
        static public object CreateServiceInstance(string serviceName)
        {
            return (File.Exists(Constants.ProxiesPath)) ? Activator.CreateInstance(Assembly.LoadFrom(Constants.ProxiesPath)
                                                                                           .GetType(string.Format("Proxies.{0}Proxy.{0}Client", serviceName)))
                                                         : Activator.CreateInstance(Assembly.LoadFrom(Constants.DataServicesPath)
                                                                                            .GetType(string.Format("DataServices.{0}", serviceName)));
        }

        /// <summary>
        /// The DLL name is the text before the first dot, so "DataServices.ThinDataService" loads
        /// DataServices.dll. The method also changes the process's current directory, and any
        /// failure yields null.
        /// </summary>
        static public object CreateClassInstance(string classPath)
        {
            try
            {
                Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
                var dllName = classPath.Split('.')[0];
                var path = Path.Combine(Environment.CurrentDirectory, dllName) + ".dll";
                if (File.Exists(path))                
                    return Activator.CreateInstance(Assembly.LoadFrom(path).GetType(classPath));                
            }
            catch (Exception)
            {
                return null;
            }            

            return null;
        }
    }
}
