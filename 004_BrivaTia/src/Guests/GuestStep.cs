namespace BrivaTia.Guests;

/// <summary>Where the guest window is: inviting, joining, or in a session.</summary>
public enum GuestStep { Intro, Notice, Code, Waiting, InvitationText, Nearby, Expired, Request, Compare, Confirmed, Session, Join, Ended, Failed }
