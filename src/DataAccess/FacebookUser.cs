namespace DataAccess
{
    /// <summary>A Facebook user as graph.facebook.com answers it.</summary>
    public class FacebookUser
    {
        public string id { get; set; }
        public string name { get; set; }
        public string link { get; set; }
    }
}
