// Stand-in for GstarCAD 2025's .NET API (Gssoft.Gscad.Runtime), written for this project from its calls.
using System;

namespace Gssoft.Gscad.Runtime
{
    public interface IExtensionApplication { void Initialize(); void Terminate(); }

    [Flags] public enum CommandFlags { Modal = 0, UsePickSet = 2, Redraw = 4, NoUndoMarker = 0x100, NoBlockEditor = 0x200 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public string GroupName { get; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
        public CommandMethodAttribute(string globalName) : this(null, globalName, CommandFlags.Modal) { }
        public CommandMethodAttribute(string globalName, CommandFlags flags) : this(null, globalName, flags) { }
        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags) { GroupName = groupName; GlobalName = globalName; Flags = flags; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class CommandClassAttribute : Attribute
    {
        public Type Type { get; }
        public CommandClassAttribute(Type type) { Type = type; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ExtensionApplicationAttribute : Attribute
    {
        public Type Type { get; }
        public ExtensionApplicationAttribute(Type type) { Type = type; }
    }

    public enum ErrorStatus { OK = 0, InvalidInput, WasErased, KeyNotFound, DuplicateKey, NullObjectId, FileNotFound, BadDwgFile, NoDatabase }

    public class Exception : System.Exception
    {
        public ErrorStatus ErrorStatus { get; }
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
    }

    /// <summary>The runtime class of a database object (its managed type).</summary>
    public sealed class RXClass
    {
        internal readonly Type Type;
        RXClass(Type t) { Type = t; }
        string Bare => Type.Name.StartsWith("DB") ? Type.Name.Substring(2) : Type.Name;
        /// <summary>The native class name, e.g. AcDbLine, AcDbText, AcDbTextStyleTableRecord.</summary>
        public string Name => "AcDb" + Bare;
        /// <summary>The DXF entity name selection filters match (LINE, TEXT, LWPOLYLINE, INSERT ...).</summary>
        internal string DxfName => Type.Name == "Polyline" ? "LWPOLYLINE" : Type.Name == "Polyline3d" ? "POLYLINE" : Type.Name == "BlockReference" ? "INSERT" : Type.Name == "Face" ? "3DFACE" : Bare.ToUpperInvariant();
        internal static RXClass Of(Type t) => t == null ? null : new RXClass(t);
    }

    public abstract class RXObject : IDisposable
    {
        public static RXClass GetClass(Type t) => RXClass.Of(t);
        /// <summary>
        /// Dispose does nothing in this stub, whereas the real RXObject releases the native object
        /// it wraps.
        /// </summary>
        public virtual void Dispose() { }
    }
}
