namespace PicAround.Json
{
    using Newtonsoft.Json;

    /// <summary>The site's JSON serializer, over Newtonsoft.Json.</summary>
    public static class NewToneWrapper
    {
        public static string SerializeObject(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
