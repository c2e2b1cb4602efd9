using System;
using System.Collections.Generic;
using System.Reflection;

namespace TorvoZo.Windows.Forms
{
    /// <summary>
    /// Helpers shared by the report controls.
    /// </summary>
    public static class CrystalReportControlsHelper
    {
        /// <summary>
        /// Disposes the disposable public properties of an object, theirs in turn, and, when asked,
        /// the object itself.
        /// </summary>
        public static void DisposePropertiesRecursively(object value, bool disposeValue)
        {
            DisposePropertiesRecursively(value, disposeValue, new HashSet<object>());
        }

        private static void DisposePropertiesRecursively(object value, bool disposeValue, HashSet<object> visited)
        {
            if (value == null || !visited.Add(value))
            {
                return;
            }
            foreach (PropertyInfo property in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.CanRead && property.GetIndexParameters().Length == 0 && typeof(IDisposable).IsAssignableFrom(property.PropertyType))
                {
                    DisposePropertiesRecursively(property.GetValue(value, null), true, visited);
                }
            }
            IDisposable disposable = value as IDisposable;
            if (disposeValue && disposable != null)
            {
                disposable.Dispose();
            }
        }
    }
}
