// TEMPORARY compile stubs (throw null) for issue 3 (shared helpers); the owner of that work replaces them with real code and deletes this file.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using Instrument;
using MvvmDialogs.ViewModels;
using QualaLix.Model;

namespace Utility
{
    public static class HardwareDetails
    {
        public static string OS() { throw null; }
        public static string GetVersionFromRegistry() { throw null; }
    }
}

namespace Microsoft.Shell
{
    public static class SingleInstance<TApplication> where TApplication : System.Windows.Application, ISingleInstanceApp
    {
        public static bool InitializeAsFirstInstance(string uniqueName) { throw null; }
        public static void Cleanup() { throw null; }
    }
    public enum WM { }
}

namespace Converters
{
    // Subclasses (ClassBooleanTo*Converter) only call this constructor; nothing in the repo needs IValueConverter on it.
    public class BooleanConverter<T>
    {
        public BooleanConverter(T trueValue, T falseValue) { throw null; }
    }
}

namespace UtilityClasses
{
    public static class UIServices
    {
        public static void SetBusyState() { throw null; }
    }
}
