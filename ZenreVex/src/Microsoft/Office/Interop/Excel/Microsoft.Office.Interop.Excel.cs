/*
 * Declares local copies of a few Excel COM types: two application event delegates, a hyperlink
 * event delegate and the CheckBox dispatch interface. The TypeIdentifier attributes make the
 * runtime treat them as the same types as Excel's own definitions with those names, matched by
 * type library GUID and full name.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
	[TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.AppEvents_SheetActivateEventHandler")]
	public delegate void AppEvents_SheetActivateEventHandler([In][MarshalAs(UnmanagedType.IDispatch)] object Sh);

	[TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.AppEvents_SheetSelectionChangeEventHandler")]
	public delegate void AppEvents_SheetSelectionChangeEventHandler([In][MarshalAs(UnmanagedType.IDispatch)] object Sh, [In][MarshalAs(UnmanagedType.Interface)] Range Target);

	/// <summary>
	/// A pure IDispatch interface, so members are reached by DispId, with DispId 0 as the default
	/// value.
	/// </summary>
	[DefaultMember("_Default")]
	[TypeIdentifier]
	[Guid("0002087F-0000-0000-C000-000000000046")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[ComImport]
	public interface CheckBox
	{
		/// <summary>
		/// Has no managed body; the runtime forwards the call through IDispatch using DispId 117.
		/// </summary>
		[DispId(117)]
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		[return: MarshalAs(UnmanagedType.Struct)]
		object Delete();

		[DispId(0)]
		int _Default
		{
			[DispId(0)]
			[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
			get;
			[DispId(0)]
			[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
			set;
		}
	}

    [TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.DocEvents_FollowHyperlinkEventHandler")]
    public delegate void DocEvents_FollowHyperlinkEventHandler([In] [MarshalAs(UnmanagedType.Interface)] Hyperlink Target);
}
