// Stand-in for the Android platform (Mono.Android): the Java.* and Android.Runtime surface the app calls.
using System;

namespace Java.Lang
{
	public class Object : global::Android.Runtime.IJavaObject, IDisposable
	{
		/// <summary>
		/// Does nothing here; in Mono.Android, Dispose releases the object's handle to its Java
		/// peer.
		/// </summary>
		public virtual void Dispose () { }
		public static implicit operator Object (string value) => value == null ? null : new String (value);
		public static implicit operator Object (Object [] value) => value == null ? null : new Array (value);
		public static explicit operator int (Object value) => ((Integer)value).Value;
	}

	public sealed class String : Object
	{
		readonly string _value;
		public String (string value) { _value = value; }
		public override string ToString () => _value;
	}

	public sealed class Integer : Object
	{
		public Integer (int value) { Value = value; }
		public int Value { get; }
		public override string ToString () => Value.ToString ();
	}

	public sealed class Array : Object
	{
		public Array (Object [] items) { Items = items; }
		public Object [] Items { get; }
	}

	public class Throwable : Exception
	{
		public Throwable (string message = null) : base (message) { }
	}
}

namespace Java.IO
{
	public class File : Java.Lang.Object
	{
		public File (string path) { AbsolutePath = System.IO.Path.GetFullPath (path); }
		public string AbsolutePath { get; }
	}
}

namespace Java.Interop
{
	[AttributeUsage (AttributeTargets.Method)]
	public class ExportAttribute : Attribute { }
}

namespace Android.Runtime
{
	public interface IJavaObject { }

	[AttributeUsage (AttributeTargets.All)]
	public class PreserveAttribute : Attribute { public bool AllMembers; }

	[AttributeUsage (AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
	public class GeneratedEnumAttribute : Attribute { }

	public static class Extensions
	{
		/// <summary>
		/// A plain C# cast here, so it throws InvalidCastException when the instance's C# type
		/// doesn't implement TResult; Mono.Android's JavaCast checks the Java type instead and can
		/// give a new wrapper.
		/// </summary>
		public static TResult JavaCast<TResult> (this IJavaObject instance) where TResult : class, IJavaObject => (TResult)instance;
	}
}

namespace Android.Util
{
	public interface IAttributeSet { }

	public enum DisplayMetricsDensity { Xxhigh = 480 }

	public class DisplayMetrics : Java.Lang.Object
	{
		public int HeightPixels { get; set; } = 1920;
		public int WidthPixels { get; set; } = 1080;
		public float Density { get; set; } = 3f;
		public DisplayMetricsDensity DensityDpi { get; set; } = DisplayMetricsDensity.Xxhigh;
	}

	/// <summary>Prints like logcat: time, level, tag and message.</summary>
	public static class Log
	{
		public static readonly object Lock = new object ();
		static void Write (char level, string tag, string msg)
		{
			lock (Lock)
				Console.WriteLine ("{0:HH:mm:ss.fff} {1}/{2}: {3}", DateTime.Now, level, tag, msg);
		}
		public static void Error (string tag, string msg) => Write ('E', tag, msg);
		public static void Warn (string tag, string msg) => Write ('W', tag, msg);
		public static void Info (string tag, string msg) => Write ('I', tag, msg);
		public static void Debug (string tag, string msg) => Write ('D', tag, msg);
		public static void Verbose (string tag, string msg) => Write ('V', tag, msg);
	}
}
