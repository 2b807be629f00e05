/*
 * Class-level attribute that records the type a class is exported as.
 */
using System;

namespace ZaldaLor.Synchronizer.Models.Export
{
   [AttributeUsage(AttributeTargets.Class)]
   public class ExportAs : Attribute
   {
      public readonly Type ExportedType;

      public ExportAs(Type type)
      {
         ExportedType = type;
      }
   }
}
