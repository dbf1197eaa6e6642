/*
 * Shows a geolocation permission prompt for a web origin and passes the user's choice to a
 * GeolocationPermissions callback. NewInstance stores the origin in the Arguments bundle and the
 * callback in a property. OnCreateView formats the origin into the prompt text and wires three
 * buttons. Each button invokes the callback with (origin, allow, retain): No passes false/false,
 * Once passes true/false and Always passes true/true. Each button then removes the fragment
 * through the hosting MainActivity.
 */
using System;
using System.Text;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Webkit;

namespace GaldaLin.TouchApp.Viewer.Android
{
    public class GeoLocPromptFragment : Fragment
    {
        private const string TAG = "GeoLocPrompt";

        public GeoLocPromptFragment()
        {
            
        }

        /// <summary>
        /// The callback is kept only in this property, not in Arguments, so it is not saved. A
        /// fragment the system recreates through the empty constructor has null here, and its
        /// buttons only dismiss it.
        /// </summary>
        public GeolocationPermissions.ICallback GeoCallback { get; set; }

        /// <summary>
        /// Reads the bundle on each access, so Arguments must already be set, as NewInstance does;
        /// with the bare constructor alone, this access throws.
        /// </summary>
        public string Origin { get { return Arguments.GetString("origin"); } }

        public static GeoLocPromptFragment NewInstance(string origin, GeolocationPermissions.ICallback callback)
        {
            var prompt = new GeoLocPromptFragment { Arguments = new global::Android.OS.Bundle() };
            prompt.Arguments.PutString("origin", origin);
            prompt.GeoCallback = callback;
            return prompt;
        }

        public override void OnCreate(global::Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container,
            global::Android.OS.Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.GeolocationPrompt, container, false);

            var tv = view.FindViewById<TextView>(Resource.Id.PromptText);
            tv.Text = GetString(Resource.String.geo_loc_spinner_text, Origin);

            var btn = view.FindViewById<Button>(Resource.Id.NoButton);
            btn.Click += buttonNoClick;

            btn = view.FindViewById<Button>(Resource.Id.OnceButton);
            btn.Click += buttonOnceClick;

            btn = view.FindViewById<Button>(Resource.Id.AlwaysButton);
            btn.Click += buttonAlwaysClick;

            return view;
        }

        protected void buttonNoClick(object sender, EventArgs e)
        {
            if (GeoCallback != null)
            {
                GeoCallback.Invoke(Origin, false, false);
            }
            else
            {
                
            }
            Dismiss();
        }

        protected void buttonOnceClick(object sender, EventArgs e)
        {
            if (GeoCallback != null)
            {
                GeoCallback.Invoke(Origin, true, false);                
            }
            else
            {
                
            }
            Dismiss();
        }

        protected void buttonAlwaysClick(object sender, EventArgs e)
        {
            if (GeoCallback != null)
            {
                GeoCallback.Invoke(Origin, true, true);                
            }
            else
            {
                
            }
            Dismiss();
        }

        /// <summary>
        /// The host activity must be a MainActivity; under any other host the cast yields null
        /// before RemoveFragment is called.
        /// </summary>
        protected void Dismiss()
        {
            var mainAct = Activity as MainActivity;
            mainAct.RemoveFragment(this);
        }
    }
}
