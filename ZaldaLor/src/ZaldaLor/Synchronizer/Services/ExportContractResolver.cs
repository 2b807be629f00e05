/*
 * Makes JSON serialization take each type's property list from a substitute type. When the type,
 * or a base it inherits from, carries ExportAs, properties come from ExportAs.ExportedType;
 * otherwise they come from the type itself, camel-cased either way.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using ZaldaLor.Synchronizer.Models.Export;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace ZaldaLor.Synchronizer.Services
{
    public class ExportContractResolver : CamelCasePropertyNamesContractResolver
    {
        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            ExportAs exportAs = type.GetCustomAttribute(typeof(ExportAs), true) as ExportAs;
            if (exportAs == null)
            {
                return base.CreateProperties(type, memberSerialization);
            }
            return base.CreateProperties(exportAs.ExportedType, memberSerialization);
        }
    }
}
