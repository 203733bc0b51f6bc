/*
 * Lists every error the engine can report through its error event. The members have no explicit
 * values, so they are numbered 0 upward in declaration order. Inserting or reordering a member
 * therefore changes the number of every later one, which matters wherever a code is stored or
 * compared as an integer.
 */
namespace com.daldator.eqall.core.Enums
{
    /// <summary>
    /// Codes of the engine's error event: the call, configuration, capture, rendering and codec
    /// errors, and the general operation errors.
    /// </summary>
    public enum LinphoneErrorCode
    {
        CALL_ERROR_CALL_IN_PROGRESS,
        CALL_ERROR_UPP_ENABLED,
        CALL_ERROR_INVALID_NUMBER,
        CONFIGURATION_ERROR_MISSING_FIELD,
        CONFIGURATION_ERROR_NAME,
        CONFIGURATION_ERROR_USERNAME,
        CONFIGURATION_ERROR_DOMAIN,
        CONFIGURATION_ERROR_HOST,
        CONFIGURATION_ERROR_PORT,
        CONFIGURATION_ERROR_TRANSPORT,
        CONFIGURATION_ERROR_EXPIRES,
        CAPTURE_ERROR_OPEN_DEVICE,
        CAPTURE_ERROR_NO_DATA,
        CAPTURE_ERROR_UNSUPPORTED_VIDEO_SIZE,
        RENDERING_ERROR_CREATE_CONTAINER,
        RENDERING_ERROR_CREATE_RENDERER,
        RENDERING_ERROR_NO_DATA,
        CODEC_ERROR_NO_DATA,
        CODEC_ERROR_NO_FORMAT,
        SIP_CODEC_NOT_SUPPORTED,
        SIP_CALL_ON_HOLD,
        SIP_CALL_UNEXPECTED_CLOSED,
        /// <summary>
        /// The members above carry a prefix that names their area; from here on the codes are
        /// general and name no area.
        /// </summary>
        NetworkError,
        IoError,
        OperationNotPermitted,
        OperationNotSupported,
        Forbidden,
        NotFound,
        InvalidOperation,
        WrongArgument,
        WrongState,
        Unexpected,
        InternalError,
        RecordingNotSaved
    }
}
