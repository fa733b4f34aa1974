/*
 * Wraps an Objective-C NSArray handle and reads its elements by sending cached selectors through
 * objc_msgSend. FromStrings builds a new array from managed strings: it writes each NSString
 * handle into a temporary unmanaged pointer buffer, then calls the class factory.
 */
using System;
using System.Runtime.InteropServices;

namespace Avalonia.Media.AVFoundation.Interop
{
	internal class NSArray : NSObject
	{
		static readonly nint s_class = Libobjc.objc_getClass("NSArray");
		static readonly nint s_count = Libobjc.sel_getUid("count");

		public NSArray(nint handle, bool owns) : base(handle, owns)
		{
		}

		public nint Count => Libobjc.intptr_objc_msgSend(Handle, s_count);
		public int Length => (int)Count;

		public nint this[ulong index] => ValueAt(index);

		static readonly nint s_objectAtIndex = Libobjc.sel_getUid("objectAtIndex:");

		/// <summary>
		/// Returns the raw element handle without wrapping it, so the caller decides how it is
		/// owned.
		/// </summary>
		public virtual nint ValueAt(ulong index) => Libobjc.intptr_objc_msgSend(Handle, s_objectAtIndex, index);

		static readonly nint s_getObjects = Libobjc.sel_getUid("getObjects:range:");

		public void GetObjects(nint buffer, nint location, nint length) => Libobjc.void_objc_msgSend(Handle, s_getObjects, buffer, location, length);

		static readonly nint s_fromObjects = Libobjc.sel_getUid("arrayWithObjects:count:");

		public static NSArray FromStrings(params string[] items)
		{
			// One pointer-sized slot per item; an empty input gives a zero-byte buffer and a count
			// of 0.
			nint pitems = Marshal.AllocHGlobal(items.Length * IntPtr.Size);
			try
			{
				var strs = new NSString[items.Length];
				for (int i = 0; i < items.Length; i++)
				{
					if (items[i] == null)
					{
						throw new ArgumentNullException($"items[{i}]");
					}

					strs[i] = new NSString(items[i]);
					var oh = strs[i].Handle;
					Marshal.WriteIntPtr(pitems, i * IntPtr.Size, oh);
				}

				var arrayHandle = Libobjc.intptr_objc_msgSend(s_class, s_fromObjects, pitems, items.Length);

				// Dispose NSString objects
				foreach (var s in strs)
				{
					// The new array retains its elements, so releasing these wrappers leaves the
					// strings alive inside it.
					s.Dispose();
				}

				return new NSArray(arrayHandle, true);
			}
			finally
			{
				// Runs both when the call succeeds and when a null item throws.
				Marshal.FreeHGlobal(pitems);
			}
		}
	}
}
