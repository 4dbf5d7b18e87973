/*
 * Gives each trace event a fixed ID, counting up by one from 1, so EVT_GENERAL_ERROR is 13.
 */
namespace GalileoSSLClientLibrary
{
    /// <summary>
    /// The event IDs of the service's trace lines.
    /// </summary>
    public enum LogEvent
    {
        EVT_STARTING_SERVICE = 1,
        EVT_STARTING_IPCS_HANDLER,
        EVT_STARTING_MQ_HANDLER,
        EVT_STARTING_GIDS_HANDLER,
        EVT_STARTING_HANDLERS,
        EVT_STARTED_OK,
        EVT_START_PROBLEM,
        EVT_STOPPING_SERVICE,
        EVT_STOPPED_OK,
        EVT_STOP_PROBLEM,
        EVT_CONFIG_TRACE_LEVEL_CHANGE,
        EVT_GPM_WAKEUP_SENT,
        /// <summary>
        /// TCPHandler and UDPHandler trace this when serving one connection or datagram fails.
        /// </summary>
        EVT_GENERAL_ERROR
    }
}
