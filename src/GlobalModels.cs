/*
 * Plain data holders: a poll template with a name, duration, points per vote and a list of
 * responses, and a song-request queue entry tying a track, its requester, a status and a timestamp
 * together.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

public class PollTemplate
{
    public string Name { get; set; }
    public bool AllowAdditionalVotes { get; set; }
    public int PointsPerVote { get; set; }
    public int Duration { get; set; }
    public List<string> Responses { get; set; } = new();
}
public class SpotifyQueueItem
{
    public string TrackId { get; set; }        // Spotify-Track-ID
    public string TitleArtist { get; set; }    // z.B. "Artist Name - Song Title"
    public string Username { get; set; }       // Twitch-Name
    public string SpotifyLink { get; set; }    // Link zur Spotify-URL
    public string Status { get; set; }
    public DateTime Timestamp { get; set; }

    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged(string propertyName)
    {
        // Raises PropertyChanged with the given property name; with no subscriber the
        // null-conditional call does nothing.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
