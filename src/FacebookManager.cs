using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

// The game's wrapper of Facebook sign-in. No Facebook service is available here: sign-in answers
// not logged in, and there are no friends.
public class FacebookManager
{
    public static FacebookManager Instance { get; } = new FacebookManager();

    public string facebookAppId = string.Empty;

    public bool isLoggedIn { get; private set; }

    /// <summary>
    /// Empty while not logged in.
    /// </summary>
    public string facebookUserID { get; private set; } = string.Empty;

    /// <summary>
    /// The id of the game's own character among the friends; null while not logged in.
    /// </summary>
    public string LunaFacebookId { get; private set; }

    /// <summary>
    /// onDone runs once the login attempt is over; isLoggedIn tells the outcome.
    /// </summary>
    public void LoginToFB(Action onDone)
    {
        Debug.Log("Facebook login: no Facebook service, not logged in");
        onDone?.Invoke();
    }

    public void Logout()
    {
        isLoggedIn = false;
        facebookUserID = string.Empty;
    }

    public void InviteFriends()
    {
        Debug.Log("Facebook invite: no Facebook service");
    }

    public void GetFriendsListWithInstalledApp(Action<List<FacebookFriend>> onFriends, bool includeAll = false)
    {
        onFriends(new List<FacebookFriend>());
    }

    public void SetFriendsPicture(FacebookFriend friend, RawImage picture)
    {
        Debug.Log("Facebook picture of " + friend.friendName + ": no Facebook service");
    }
}
