/*
 * Seven sections; an unset Section value defaults to Devices, member zero.
 */
namespace BrivaTia.Main;

public enum Section { Devices, Transfers, Active, Queued, Completed, Attention, History }
