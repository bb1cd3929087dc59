// Stand-in for Revit's extensible storage (Autodesk.Revit.DB.ExtensibleStorage): Revit can't be had here.
// Schemas are registered per process and found by GUID; entities live on the elements of an open document.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }

    public class Schema
    {
        static readonly Dictionary<Guid, Schema> REGISTRY = new Dictionary<Guid, Schema>();
        internal readonly Dictionary<string, Type> Fields;
        internal Schema(Guid guid, Dictionary<string, Type> fields) { GUID = guid; Fields = fields; REGISTRY[guid] = this; }
        public Guid GUID { get; }
        public static Schema Lookup(Guid guid) => REGISTRY.TryGetValue(guid, out Schema s) ? s : null;
    }

    public class SchemaBuilder
    {
        readonly Guid guid;
        readonly Dictionary<string, Type> fields = new Dictionary<string, Type>();
        public SchemaBuilder(Guid guid) { this.guid = guid; }
        public void SetSchemaName(string name) { }
        public void SetDocumentation(string text) { }
        public void SetReadAccessLevel(AccessLevel level) { }
        public void SetWriteAccessLevel(AccessLevel level) { }
        public void AddSimpleField(string name, Type type) => fields.Add(name, type);
        public Schema Finish() => new Schema(guid, fields);
    }

    /// <summary>An entity made without a schema (what GetEntity gives for an element without one) is not valid.</summary>
    public class Entity
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        public Schema Schema { get; }
        public bool IsValid() => Schema != null;
        public void Set<T>(string field, T value)
        {
            if (Schema == null || !Schema.Fields.TryGetValue(field, out Type t) || t != typeof(T)) throw new ArgumentException("No such field: " + field);
            values[field] = value;
        }
        public T Get<T>(string field) => values.TryGetValue(field, out object v) ? (T)v : default(T);
    }
}
