// Stand-in for GstarCAD 2025's .NET API (Gssoft.Gscad.Runtime), written for this project from its calls.
using System;

namespace Gssoft.Gscad.Runtime
{
    public interface IExtensionApplication { void Initialize(); void Terminate(); }

    [Flags] public enum CommandFlags { Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4, NoUndoMarker = 0x100, NoBlockEditor = 0x200 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public string GlobalName { get; }
        public string GroupName { get; }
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

    public enum ErrorStatus { OK = 0, InvalidInput, WasErased, NotOpenForWrite, KeyNotFound, DuplicateKey, NullObjectId, InvalidKey, WrongDatabase, NotApplicable, FileNotFound, BadDwgFile, NoActiveTransactions, UserBreak }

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
        public string Name => Type.Name;
        public string DxfName => Type.Name.ToUpperInvariant();
        public bool IsDerivedFrom(RXClass other) => other != null && other.Type.IsAssignableFrom(Type);
        public static RXClass Of(Type t) => t == null ? null : new RXClass(t);
        public override bool Equals(object o) => o is RXClass c && c.Type == Type;
        public override int GetHashCode() => Type.GetHashCode();
        public static bool operator ==(RXClass a, RXClass b) => ReferenceEquals(a, b) || (a?.Equals(b) ?? false);
        public static bool operator !=(RXClass a, RXClass b) => !(a == b);
    }

    public abstract class RXObject : IDisposable
    {
        public static RXClass GetClass(Type t) => RXClass.Of(t);
        public virtual void Dispose() { }
    }
}
