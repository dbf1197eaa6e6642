/*
 * Adapts an Android value callback into a .NET event: OnReceiveValue casts the received object to
 * a Java string and, when a handler is attached, raises OnReceiveCallback with that text as
 * JSEventArgs.Result.
 */
using System;
using Android.Webkit;
using Java.Interop;
using Java.Lang;

namespace GaldaLin.TouchApp.Viewer.Android
{
    public class JSCallback : Java.Lang.Object, IValueCallback
    {
        public EventHandler<JSEventArgs> OnReceiveCallback;

        public JSCallback()
        {
        }

        public void OnReceiveValue(Java.Lang.Object value)
        {
            Java.Lang.String res = (Java.Lang.String) value;
            if (OnReceiveCallback != null)
            {
                OnReceiveCallback(this, new JSEventArgs() {Result = res.ToString()});
            }
        }

    }
}
