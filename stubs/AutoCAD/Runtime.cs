// Stand-in for AutoCAD's runtime (Autodesk.AutoCAD.Runtime): command attributes, the extension
// application interface, AutoCAD's exception and class descriptors. Not AutoCAD; lets the plug-in run.
namespace Autodesk.AutoCAD.Runtime
{
    [Flags] public enum CommandFlags { Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4, Session = 0x200000 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public CommandMethodAttribute(string globalName, CommandFlags flags) : this(globalName) { Flags = flags; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class LispFunctionAttribute : Attribute
    {
        public LispFunctionAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    public interface IExtensionApplication { void Initialize(); void Terminate(); }

    public enum ErrorStatus { OK = 0, InvalidInput = 3, NotApplicable = 5, KeyNotFound = 23, WasErased = 84, InvalidExtents = 173, NullExtents = 174, FileNotFound = 187 }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
        public ErrorStatus ErrorStatus { get; }
    }

    public sealed class RXClass
    {
        internal RXClass(Type type) { Type = type; }
        internal Type Type { get; }
        /// <summary>
        /// The names come from the .NET type name here, so DBPoint gives AcDbDBPoint and DBPOINT,
        /// while AutoCAD reports AcDbPoint and POINT.
        /// </summary>
        public string Name => "AcDb" + Type.Name;
        public string DxfName => Type.Name.ToUpperInvariant();
        public bool IsDerivedFrom(RXClass other) => other != null && other.Type.IsAssignableFrom(Type);
        public override bool Equals(object obj) => obj is RXClass c && c.Type == Type;
        public override int GetHashCode() => Type.GetHashCode();
    }

    public abstract class RXObject
    {
        public static RXClass GetClass(Type type) => new RXClass(type);
    }

    public abstract class DisposableWrapper : RXObject, IDisposable
    {
        public bool IsDisposed { get; private set; }
        /// <summary>
        /// This stub only sets the flag; AutoCAD's wrapper also frees the native object it holds.
        /// </summary>
        public virtual void Dispose() { IsDisposed = true; }
    }
}
