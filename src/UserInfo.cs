using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CallaRio
{
    /// <summary>
    /// 登录回复（协议2001）的用户信息 / the user object of a login reply (2001)
    /// </summary>
    public class UserInfo
    {
        [JsonProperty("phone")]
        public string PhoneNumber { get; set; }

        [JsonProperty("password")]
        public string UserPs { get; set; }

        [JsonProperty("user_name")]
        public string UserName { get; set; }

        [JsonProperty("expiry_time")]
        public string ExpiryTimeString { get; set; }  // 月卡到期（unix秒） / monthly card end, unix seconds

        [JsonProperty("dk_time")]
        public string DkTime { get; set; }            // 剩余计时秒数 / remaining paid seconds

        [JsonProperty("dj_time")]
        public string DjTime { get; set; }            // 开始计时（unix秒），"0" 未计时 / timer start, "0" = not running

        /// <summary>
        /// 不是用户对象的文本返回 null / null for text that is not a user object
        /// </summary>
        public static UserInfo FromJson(string json)
        {
            try
            {
                var token = JToken.Parse(json);
                if (token is JObject obj && obj["phone"] != null)
                {
                    return obj.ToObject<UserInfo>();
                }
            }
            catch (JsonException)
            {
            }
            return null;
        }
    }

    /// <summary>
    /// 主界面剩余时间显示 / the remaining time on the main window
    /// </summary>
    public class TimeDisplay : INotifyPropertyChanged
    {
        private string _hours;
        private string _minutes;
        private string _seconds;

        public string Hours { get => _hours; set { _hours = value; OnPropertyChanged(nameof(Hours)); } }
        public string Minutes { get => _minutes; set { _minutes = value; OnPropertyChanged(nameof(Minutes)); } }
        public string Seconds { get => _seconds; set { _seconds = value; OnPropertyChanged(nameof(Seconds)); } }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
