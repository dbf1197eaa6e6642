/*
 * Plain data holder of Id, Name and Url; Preserve keeps its members from removal by the linker.
 */
using Android.Runtime;
using GaldaLin.TouchApp.Viewer.Android.Webservice;

namespace GaldaLin.TouchApp.Viewer
{
    [Preserve(AllMembers = true)]
    public   class ApplicatInfo
    {
		public ApplicatInfo ()
		{
		}

		public int Id { get; set; }
		public string Name { get; set; }
		public string Url { get; set; }
    }
}
