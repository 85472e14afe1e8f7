/*
 * Holds the title, artist and link of a track.
 */
namespace Core
{
    public class CurrentTrackInfo
    {
        
            public string Title { get; set; }
            public string Artist { get; set; }
            public string Link { get; set; }
    }
}
