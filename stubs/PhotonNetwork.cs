/*
 * Stand-in for the game's network library. An offline game, or the host of an online one, is no
 * non-master client; a caller sets the flag to play a client that joined another's game.
 */
public static class PhotonNetwork
{
    public static bool isNonMasterClientInRoom;
}
