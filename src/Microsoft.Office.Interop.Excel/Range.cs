/*
 * Declares a dispatch-only COM interface, matched to other local definitions by its GUID for type
 * equivalence, which is enumerable and is read or written through a two-argument default indexer
 * and a Value property split into get and set methods.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
	[TypeIdentifier]
	[Guid("00020846-0000-0000-C000-000000000046")]
	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface Range : IEnumerable
	{
		/// <summary>
		/// DispId 0 makes this the default dispatch member; both index arguments are optional and
		/// marshalled as VARIANTs.
		/// </summary>
		[IndexerName("_Default")]
		[DispId(0)]
		object this[[In] [Optional] [MarshalAs(UnmanagedType.Struct)] object RowIndex, [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object ColumnIndex]
		{
			[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
			[DispId(0)]
			[return: MarshalAs(UnmanagedType.Struct)]
			get;
			[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
			[DispId(0)]
			[param: In]
			[param: Optional]
			[param: MarshalAs(UnmanagedType.Struct)]
			set;
		}

		/// <summary>
		/// Get and set share DispId 6, so together they act as one property taking an optional
		/// RangeValueDataType argument; SpecialName marks them as accessors.
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[SpecialName]
		[DispId(6)]
		[return: MarshalAs(UnmanagedType.Struct)]
		object get_Value([In] [Optional] [MarshalAs(UnmanagedType.Struct)] object RangeValueDataType);

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[SpecialName]
		[DispId(6)]
		void set_Value([In] [Optional] [MarshalAs(UnmanagedType.Struct)] object RangeValueDataType, [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object p1);
	}
}
