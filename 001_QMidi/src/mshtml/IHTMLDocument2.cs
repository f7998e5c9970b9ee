/*
 * An embedded COM interop type, matched by its GUID through TypeIdentifier, that exposes only the
 * MSHTML execCommand method.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace mshtml
{
  [ComImport]
  [Guid("332C4425-26CB-11D0-B483-00C04FD90119")]
  [TypeIdentifier]
  public interface IHTMLDocument2 : IHTMLDocument
  {
    /// <summary>
    /// Called through dispatch ID 1065, and value is marshaled as a VARIANT.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1065)]
    bool execCommand([In, MarshalAs(UnmanagedType.BStr)] string cmdID, [In, Optional, DefaultParameterValue(false)] bool showUI, [In, Optional, MarshalAs(UnmanagedType.Struct)] object value);
  }
}
