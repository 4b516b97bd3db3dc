using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NetFwTypeLib { 
	#region ComImports

	#region Enums

	/// <summary>
	/// Represents the IP protocol number for firewall rules.
	/// </summary>
	/// <remarks>
	/// 	<para>
	/// 		The actual IP protocol numbers are defined by the IETF.
	/// 		For more information, visit the IANA website at
	/// 		<see href="http://www.iana.org/assignments/protocol-numbers">http://www.iana.org/assignments/protocol-numbers</see>.
	/// 	</para>
	/// </remarks>
	public enum NET_FW_IP_PROTOCOL_
	{
		/// <summary>
		///		TCP
		/// </summary>
		NET_FW_IP_PROTOCOL_TCP = 6,
		/// <summary>
		///		UDP
		/// </summary>
		NET_FW_IP_PROTOCOL_UDP = 17,
		/// <summary>
		///		Any
		/// </summary>
		NET_FW_IP_PROTOCOL_ANY = 256,
	};

	/// <summary>
	/// Represents the IP version for firewall rules.
	/// </summary>
	public enum NET_FW_IP_VERSION_
	{
		/// <summary>
		///		IPv4 only
		/// </summary>
		NET_FW_IP_VERSION_V4 = 0,
		/// <summary>
		///		IPv6 only
		/// </summary>
		NET_FW_IP_VERSION_V6 = 1,
		/// <summary>
		///		Any IP version
		/// </summary>
		NET_FW_IP_VERSION_ANY = 2,
		/// <summary>
		/// 		Maximum value of the enumeration
		/// </summary>
		NET_FW_IP_VERSION_MAX = 3,
	};

	#endregion

	#region Interfaces

	/// <summary>
	/// Declares only IsPortAllowed. A COM interop interface must list methods in vtable order, so
	/// late binding by DispId is what makes this partial declaration usable.
	/// </summary>
	[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FOleAutomation | TypeLibTypeFlags.FNonExtensible), Guid("F7898AF5-CAC4-4632-A2EC-DA06E5111AF2")]
	public interface INetFwMgr
	{
		/// <summary>
		/// Allowed and restricted come back as VARIANTs, marshalled to boxed objects.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(4)]
		void IsPortAllowed([In, MarshalAs(UnmanagedType.BStr)] string imageFileName, [In] NET_FW_IP_VERSION_ IpVersion, [In] int portNumber, [In, MarshalAs(UnmanagedType.BStr)] string localAddress, [In] NET_FW_IP_PROTOCOL_ ipProtocol, [MarshalAs(UnmanagedType.Struct)] out object allowed, [MarshalAs(UnmanagedType.Struct)] out object restricted);
	}

	[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FOleAutomation | TypeLibTypeFlags.FNonExtensible), Guid("AF230D27-BABA-4E42-ACED-F524F22CFCE2")]
	public interface INetFwRule
	{
		/// <summary>
		/// Only the Name property is declared, which is enough for the rule lookup by name.
		/// </summary>
		[DispId(1)]
		string Name { [return: MarshalAs(UnmanagedType.BStr)] [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(1)] get; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(1)][param: In, MarshalAs(UnmanagedType.BStr)] set; }
	}

	/// <summary>
	/// Only the enumerator is declared, which is enough for callers that cast Rules to IEnumerable.
	/// </summary>
	[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FOleAutomation | TypeLibTypeFlags.FNonExtensible), Guid("9C4C6277-5027-441E-AFAE-CA1F542DA009")]
	public interface INetFwRules : IEnumerable
	{
		[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(-4), TypeLibFunc(TypeLibFuncFlags.FRestricted)]
		new IEnumerator GetEnumerator();
	}

	[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FOleAutomation | TypeLibTypeFlags.FNonExtensible), Guid("98325047-C671-4174-8D81-DEFCD3F03186")]
	public interface INetFwPolicy2
	{
		/// <summary>
		/// The enumerated Rules collection is cast to IEnumerable by callers to reach INetFwRule
		/// items.
		/// </summary>
		[DispId(7)]
		INetFwRules Rules { [return: MarshalAs(UnmanagedType.Interface)] [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(7)] get; }
	}

	#endregion // Interfaces

	#endregion
}
