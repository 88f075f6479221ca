/*
 * Finds, in the .dll files of PluginPath, the first concrete class that implements an interface
 * with the given name, and returns a new instance of it made with its parameterless constructor.
 * Files are searched in the order Directory.GetFiles returns them and types in GetTypes order, and
 * the first match wins.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace PluginManager
{
    /// <summary>
    /// 插件管理: 在插件目录的程序集里找实现某个接口的类型
    /// </summary>
    public class PluginManager
    {
        /// <summary>插件目录</summary>
        public string PluginPath { get; set; }

        /// <summary>
        /// 返回实现名为 interfaceName 的接口的类型的实例; 目录不存在或没有这样的类型时为 null
        /// </summary>
        public object GetPluginFunction(string interfaceName)
        {
            // An unset or missing folder gives null before any file is read.
            if (string.IsNullOrWhiteSpace(PluginPath) || !Directory.Exists(PluginPath)) return null;
            foreach (string file in Directory.GetFiles(PluginPath, "*.dll"))
            {
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(file).GetTypes();
                }
                catch (BadImageFormatException)
                {
                    // A file that is not a .NET assembly, such as a native DLL, is skipped so the
                    // scan goes on to the next file.
                    continue;
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // When some types fail to load, the exception still holds the ones that
                    // loaded, with null in the failed slots. The nulls are dropped so the search
                    // covers the rest.
                    types = ex.Types.Where(t => t != null).ToArray();
                }
                // GetInterface matches by name only, so any interface with that name counts,
                // whichever assembly declares it.
                Type plugin = types.FirstOrDefault(t => t.IsClass && !t.IsAbstract && t.GetInterface(interfaceName) != null);
                if (plugin != null) return Activator.CreateInstance(plugin);
            }
            return null;
        }
    }
}
