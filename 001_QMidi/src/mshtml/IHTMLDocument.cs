using System.Runtime.InteropServices;

namespace mshtml
{
  [ComImport]
  [Guid("626FC520-A41E-11CF-A731-00A0C9082637")]
  [TypeIdentifier]
  public interface IHTMLDocument
  {
  }
}
