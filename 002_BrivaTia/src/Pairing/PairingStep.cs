/*
 * Fifteen pairing steps; an unset PairingStep defaults to Add, value zero.
 */
namespace BrivaTia.Pairing;

public enum PairingStep { Add, ServiceNotice, Code, EnterCode, Waiting, Request, Compare, Confirmed, Done, Failed, Invitation, PasteInvitation, GuestIntro, GuestInvitation, GuestJoin }
