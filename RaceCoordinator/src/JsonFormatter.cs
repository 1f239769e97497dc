/*
 * Writes an object's fields, with their types, as JSON and reads them back into a new object
 * graph, the way a formatter copies a [Serializable] object. A field whose class is not marked
 * [Serializable] (a database, a window) and event handlers are left out and come back null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace smg.Serializers.JSON
{
    public class JsonFormatter
    {
        private class FieldResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                List<MemberInfo> members = new List<MemberInfo>();
                for (Type type = objectType; type != null && type != typeof(object); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!field.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(field.FieldType) && (field.FieldType.IsSerializable || field.FieldType.IsInterface || field.FieldType.IsArray))
                        {
                            members.Add(field);
                        }
                    }
                }
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                property.PropertyName = member.DeclaringType.Name + "." + member.Name;
                property.Readable = true;
                property.Writable = true;
                return property;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                JsonObjectContract contract = base.CreateObjectContract(objectType);
                // Built without a constructor, as a formatter does; the fields are then filled in.
                contract.DefaultCreator = () => System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(objectType);
                return contract;
            }
        }

        private JsonSerializer serializer_ = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new FieldResolver(),
            TypeNameHandling = TypeNameHandling.Auto,
            PreserveReferencesHandling = PreserveReferencesHandling.Objects,
            ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
            TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple
        });

        public void Serialize(TextWriter writer, object graph)
        {
            serializer_.Serialize(writer, graph, typeof(object));
        }

        public object Deserialize(TextReader reader)
        {
            return serializer_.Deserialize(reader, typeof(object));
        }
    }
}
