/*
 * Holds one feed entry for list display, with a formatted date string derived from PublishDate.
 */
using System;

namespace CydaRio.Views
{
    // RSSフィードのリストに表示するための、軽量な投稿記事モデル
    public class RssItemModel
    {
        public DateTime PublishDate { get; set; }
        public string PublishDateString 
        {
            get 
            {
                // 例: 1月1日 12時00分
                if (PublishDate == DateTime.MinValue)
                {
                    return string.Empty;
                }
                return PublishDate.ToString("M月d日 HH時mm分");
            }
        }

        public string Title { get; set; } = string.Empty;
        public string Link { get; set; } = string.Empty;
        public string Summary { get; set; } = string.Empty;
        public string SourceName { get; set; } = string.Empty;
    }
}
