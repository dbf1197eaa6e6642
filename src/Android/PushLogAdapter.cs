/*
 * Feeds a list view of push log entries in the order the push log store returns them from
 * GetLatestDecending. Each row shows the title, the message and a short send date, with a
 * background that marks unread entries.
 */
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using GaldaLin.TouchApp.PushLog;

namespace GaldaLin.TouchApp.Viewer.Android
{
   public class PushLogAdapter : BaseAdapter<Logs>
   {
      Activity _ctx;

      public PushLogAdapter(Activity ctx)
      {
         _ctx = ctx;
      }

      List<Logs> _logs = new List<Logs>();

      public override Logs this[int index]
      {
         get { return _logs[index]; }
      }


      public override int Count
      {
         get { return _logs.Count; }
      }

      public override long GetItemId(int position)
      {
         return _logs[position].Id;
      }

      public override bool HasStableIds
      {
         get { return true; }
      }

      public void ResetLogs()
      {
         // The list is only filled here, so the adapter stays empty until the first reset.
         _logs.Clear();
         _logs.AddRange(AppCore.PushLogDB.GetLatestDecending());

         NotifyDataSetChanged();
      }

      public override View GetView(int position, View convertView, ViewGroup parent)
      {
         View view = convertView;

         if (view == null)
         {
            view = _ctx.LayoutInflater.Inflate(Resource.Layout.push_log_item, parent, false);
         }

         Logs log = this[position];

         TextView pushLogTitleTextView = view.FindViewById<TextView>(Resource.Id.pushLogTitleTextView);
         pushLogTitleTextView.Text = log.Title;

         TextView pushLogMessageTextView = view.FindViewById<TextView>(Resource.Id.pushLogMessageTextView);
         pushLogMessageTextView.Text = log.Message;

         TextView pushLogDateTextView = view.FindViewById<TextView>(Resource.Id.pushLogDateTextView);
         // ToShortDateString formats by the current culture, so day and month order follow the
         // device settings.
         pushLogDateTextView.Text = log.DateSent.ToShortDateString();

         // Read entries get the normal cell background and unread ones the highlighted one;
         // setting it on every bind means a recycled row drops its previous state.
         int resource = log.IsRead ? Resource.Drawable.CellBackground : Resource.Drawable.UnreadCellBackground;
         view.FindViewById<RelativeLayout>(Resource.Id.row_rl).SetBackgroundResource(resource);

         return view;
      }
   }
}
