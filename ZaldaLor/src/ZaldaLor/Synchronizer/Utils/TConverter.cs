/*
 * Converts values through the TypeDescriptor converter for the target type. RegisterTypeConverter
 * attaches a TypeConverterAttribute at run time, so later ChangeType calls for T go through TC.
 */
using System;
using System.ComponentModel;

namespace ZaldaLor.Synchronizer.Utils
{
    
    public static class TConverter
    {
        public static T ChangeType<T>(object value) {
            return (T)ChangeType(typeof(T), value);
        }

        public static object ChangeType(Type t, object value)
        {
            return TypeDescriptor.GetConverter(t).ConvertFrom(value);
        }

        public static void RegisterTypeConverter<T, TC>() where TC : TypeConverter
        {
            TypeDescriptor.AddAttributes(typeof(T), new TypeConverterAttribute(typeof(TC)));
        }
    }
}
