/*
 * Turns the hidden result code inside an exception into the name of a matching runtime error or
 * status constant, for use in log text. A set of uint constants lists the known codes in three
 * groups: errors, thread scheduling status codes and bytecode parser errors. HResultToString, an
 * extension method on Exception, reads the exception's private m_HResult field through reflection,
 * reinterprets it as uint and matches it in a switch against those constants. It returns the
 * matching constant's name, or "UNKNOWN". No state is kept between calls, so each call repeats the
 * reflection lookup.
 */
using System;
using System.Reflection;

namespace TalmeTor.Diagnostics
{
    /// <summary>
    /// Static because it holds only constants and an extension method, and C# requires extension
    /// methods to be declared in a non-generic static class.
    /// </summary>
    public static class ExceptionMessage
    {
        /* CLR Bytecode Errors */
        public const uint CLR_E_UNKNOWN_INSTRUCTION = 0x81000000;
        public const uint CLR_E_UNSUPPORTED_INSTRUCTION = 0x82000000;
        public const uint CLR_E_STACK_OVERFLOW = 0x91000000;
        public const uint CLR_E_STACK_UNDERFLOW = 0x92000000;
        public const uint CLR_E_ENTRY_NOT_FOUND = 0x95000000;
        public const uint CLR_E_ASSM_WRONG_CHECKSUM = 0x96000000;
        public const uint CLR_E_ASSM_PATCHING_NOT_SUPPORTED = 0x97000000;
        public const uint CLR_E_SHUTTING_DOWN = 0x98000000;
        public const uint CLR_E_OBJECT_DISPOSED = 0x99000000;
        public const uint CLR_E_WATCHDOG_TIMEOUT = 0x9A000000;
        public const uint CLR_E_NULL_REFERENCE = 0xA1000000;
        public const uint CLR_E_WRONG_TYPE = 0xA2000000;
        public const uint CLR_E_TYPE_UNAVAILABLE = 0xA3000000;
        public const uint CLR_E_INVALID_CAST = 0xA4000000;
        public const uint CLR_E_OUT_OF_RANGE = 0xA5000000;
        public const uint CLR_E_SERIALIZATION_VIOLATION = 0xA7000000;
        public const uint CLR_E_SERIALIZATION_BADSTREAM = 0xA8000000;
        public const uint CLR_E_INDEX_OUT_OF_RANGE = 0xA9000000;
        public const uint CLR_E_DIVIDE_BY_ZERO = 0xB1000000;
        public const uint CLR_E_BUSY = 0xB3000000;
        public const uint CLR_E_PROCESS_EXCEPTION = 0xC1000000;
        public const uint CLR_E_THREAD_WAITING = 0xC2000000;
        public const uint CLR_E_LOCK_SYNCHRONIZATION_EXCEPTION = 0xC4000000;
        public const uint CLR_E_APPDOMAIN_EXITED = 0xC8000000;
        public const uint CLR_E_APPDOMAIN_MARSHAL_EXCEPTION = 0xC9000000;
        public const uint CLR_E_NOTIMPL = 0xCA000000;
        public const uint CLR_E_UNKNOWN_TYPE = 0xCD000000;
        public const uint CLR_E_ARGUMENT_NULL = 0xCE000000;
        public const uint CLR_E_IO = 0xCF000000;
        public const uint CLR_E_ENTRYPOINT_NOT_FOUND = 0xD0000000;
        public const uint CLR_E_DRIVER_NOT_REGISTERED = 0xD1000000;
        public const uint CLR_E_PIN_UNAVAILABLE = 0xD4000000;
        public const uint CLR_E_PIN_DEAD = 0xD5000000;
        public const uint CLR_E_INVALID_OPERATION = 0xD6000000;
        public const uint CLR_E_WRONG_INTERRUPT_TYPE = 0xD7000000;
        public const uint CLR_E_NO_INTERRUPT = 0xD8000000;
        public const uint CLR_E_DISPATCHER_ACTIVE = 0xD9000000;
        public const uint CLR_E_FILE_IO = 0xE0000000;
        public const uint CLR_E_INVALID_DRIVER = 0xE1000000;
        public const uint CLR_E_FILE_NOT_FOUND = 0xE2000000;
        public const uint CLR_E_DIRECTORY_NOT_FOUND = 0xE3000000;
        public const uint CLR_E_VOLUME_NOT_FOUND = 0xE4000000;
        public const uint CLR_E_PATH_TOO_LONG = 0xE5000000;
        public const uint CLR_E_DIRECTORY_NOT_EMPTY = 0xE6000000;
        public const uint CLR_E_UNAUTHORIZED_ACCESS = 0xE7000000;
        public const uint CLR_E_PATH_ALREADY_EXISTS = 0xE8000000;
        public const uint CLR_E_TOO_MANY_OPEN_HANDLES = 0xE9000000;
        public const uint CLR_E_NOT_SUPPORTED = 0xF7000000;
        public const uint CLR_E_RESCHEDULE = 0xF8000000;
        public const uint CLR_E_OUT_OF_MEMORY = 0xFA000000;
        public const uint CLR_E_RESTART_EXECUTION = 0xFB000000;
        public const uint CLR_E_INVALID_PARAMETER = 0xFD000000;
        public const uint CLR_E_TIMEOUT = 0xFE000000;
        public const uint CLR_E_FAIL = 0xFF000000;

        /// <summary>
        /// Status codes are kept apart from the errors: their high byte is small, 1 to 5, so as
        /// signed ints they are positive, while every error code above has its top bit set and is
        /// negative.
        /// </summary>
        public const uint CLR_S_THREAD_EXITED = 0x01000000;
        public const uint CLR_S_QUANTUM_EXPIRED = 0x02000000;
        public const uint CLR_S_NO_READY_THREADS = 0x03000000;
        public const uint CLR_S_NO_THREADS = 0x04000000;
        public const uint CLR_S_RESTART_EXECUTION = 0x05000000;


        /// <summary>
        /// Parser codes share their high bits with CLR_E_UNKNOWN_INSTRUCTION but carry a nonzero
        /// low part, 1 to 9, so only an exact switch keeps them apart from it and from each other.
        /// </summary>
        public const uint CLR_E_PARSER_BAD_TEXT_SIGNATURE = 0x81010001;
        public const uint CLR_E_PARSER_BAD_CUSTOM_ATTRIBUTE = 0x81010002;
        public const uint CLR_E_PARSER_UNSUPPORTED_MULTIDIM_ARRAY = 0x81010003;
        public const uint CLR_E_PARSER_UNKNOWN_MEMBER_REF = 0x81010004;
        public const uint CLR_E_PARSER_MISSING_FIELD = 0x81010005;
        public const uint CLR_E_PARSER_MISSING_METHOD = 0x81010006;
        public const uint CLR_E_PARSER_MISSING_INTERFACE = 0x81010007;
        public const uint CLR_E_PARSER_MISSING_TOKEN = 0x81010008;
        public const uint CLR_E_PARSER_UNSUPPORTED_GENERICS = 0x81010009;

        /// <summary>
        /// Called as ex.HResultToString() because of the this modifier. The result is always one of
        /// the constant names below or "UNKNOWN", never null or empty, since every branch of the
        /// switch assigns ret.
        /// </summary>
        public static string HResultToString(this Exception ex){

            string ret = string.Empty;
            // The field is looked up on Exception itself, so the same FieldInfo also reads it from
            // any derived exception type, because a base class instance field exists in every
            // subclass object.
            Type t = typeof(Exception);
            // m_HResult is a private field, not public API, so BindingFlags.NonPublic |
            // BindingFlags.Instance is needed; a plain GetField sees only public members. If the
            // runtime has no field of that name, GetField returns null.
            FieldInfo fi = t.GetField("m_HResult", BindingFlags.NonPublic | BindingFlags.Instance);

            // A missing field yields 0, which matches no constant and ends as "UNKNOWN". The (int)
            // unboxes the field value, so it assumes the field holds an int. The uint cast keeps
            // the bit pattern in the default unchecked context: for example, -2130706432 becomes
            // 0x81000000 and maps to CLR_E_UNKNOWN_INSTRUCTION.
            uint hResult = (uint)(fi != null ? (int) fi.GetValue(ex):0);
            // Case labels use the constants above, and C# rejects duplicate case values at compile
            // time, so a new constant that repeats a listed value will not build. Each branch
            // returns the constant's own name as text, so a renamed constant needs its string
            // changed too.
            switch (hResult)
            {
                /* CLR Bytecode Errors */
                case CLR_E_UNKNOWN_INSTRUCTION:
                    ret = "CLR_E_UNKNOWN_INSTRUCTION";
                    break;
                case CLR_E_UNSUPPORTED_INSTRUCTION:
                    ret = "CLR_E_UNSUPPORTED_INSTRUCTION";
                    break;
                case CLR_E_STACK_OVERFLOW:
                    ret = "CLR_E_STACK_OVERFLOW";
                    break;
                case CLR_E_STACK_UNDERFLOW:
                    ret = "CLR_E_STACK_UNDERFLOW";
                    break;
                case CLR_E_ENTRY_NOT_FOUND:
                    ret = "CLR_E_ENTRY_NOT_FOUND";
                    break;
                case CLR_E_ASSM_WRONG_CHECKSUM:
                    ret = "CLR_E_ASSM_WRONG_CHECKSUM";
                    break;
                case CLR_E_ASSM_PATCHING_NOT_SUPPORTED:
                    ret = "CLR_E_ASSM_PATCHING_NOT_SUPPORTED";
                    break;
                case CLR_E_SHUTTING_DOWN:
                    ret = "CLR_E_SHUTTING_DOWN";
                    break;
                case CLR_E_OBJECT_DISPOSED:
                    ret = "CLR_E_OBJECT_DISPOSED";
                    break;
                case CLR_E_WATCHDOG_TIMEOUT:
                    ret = "CLR_E_WATCHDOG_TIMEOUT";
                    break;
                // As a signed int this code is -1593835520; after the uint cast it matches here
                // and the method returns "CLR_E_NULL_REFERENCE".
                case CLR_E_NULL_REFERENCE:
                    ret = "CLR_E_NULL_REFERENCE";
                    break;
                case CLR_E_WRONG_TYPE:
                    ret = "CLR_E_WRONG_TYPE";
                    break;
                case CLR_E_TYPE_UNAVAILABLE:
                    ret = "CLR_E_TYPE_UNAVAILABLE";
                    break;
                case CLR_E_INVALID_CAST:
                    ret = "CLR_E_INVALID_CAST";
                    break;
                case CLR_E_OUT_OF_RANGE:
                    ret = "CLR_E_OUT_OF_RANGE";
                    break;
                case CLR_E_SERIALIZATION_VIOLATION:
                    ret = "CLR_E_SERIALIZATION_VIOLATION";
                    break;
                case CLR_E_SERIALIZATION_BADSTREAM:
                    ret = "CLR_E_SERIALIZATION_BADSTREAM";
                    break;
                case CLR_E_INDEX_OUT_OF_RANGE:
                    ret = "CLR_E_INDEX_OUT_OF_RANGE";
                    break;
                case CLR_E_DIVIDE_BY_ZERO:
                    ret = "CLR_E_DIVIDE_BY_ZERO";
                    break;
                case CLR_E_BUSY:
                    ret = "CLR_E_BUSY";
                    break;
                case CLR_E_PROCESS_EXCEPTION:
                    ret = "CLR_E_PROCESS_EXCEPTION";
                    break;
                case CLR_E_THREAD_WAITING:
                    ret = "CLR_E_THREAD_WAITING";
                    break;
                case CLR_E_LOCK_SYNCHRONIZATION_EXCEPTION:
                    ret = "CLR_E_LOCK_SYNCHRONIZATION_EXCEPTION";
                    break;
                case CLR_E_APPDOMAIN_EXITED:
                    ret = "CLR_E_APPDOMAIN_EXITED";
                    break;
                case CLR_E_APPDOMAIN_MARSHAL_EXCEPTION:
                    ret = "CLR_E_APPDOMAIN_MARSHAL_EXCEPTION";
                    break;
                case CLR_E_NOTIMPL:
                    ret = "CLR_E_NOTIMPL";
                    break;
                case CLR_E_UNKNOWN_TYPE:
                    ret = "CLR_E_UNKNOWN_TYPE";
                    break;
                case CLR_E_ARGUMENT_NULL:
                    ret = "CLR_E_ARGUMENT_NULL";
                    break;
                case CLR_E_IO:
                    ret = "CLR_E_IO";
                    break;
                case CLR_E_ENTRYPOINT_NOT_FOUND:
                    ret = "CLR_E_ENTRYPOINT_NOT_FOUND";
                    break;
                case CLR_E_DRIVER_NOT_REGISTERED:
                    ret = "CLR_E_DRIVER_NOT_REGISTERED";
                    break;
                case CLR_E_PIN_UNAVAILABLE:
                    ret = "CLR_E_PIN_UNAVAILABLE";
                    break;
                case CLR_E_PIN_DEAD:
                    ret = "CLR_E_PIN_DEAD";
                    break;
                case CLR_E_INVALID_OPERATION:
                    ret = "CLR_E_INVALID_OPERATION";
                    break;
                case CLR_E_WRONG_INTERRUPT_TYPE:
                    ret = "CLR_E_WRONG_INTERRUPT_TYPE";
                    break;
                case CLR_E_NO_INTERRUPT:
                    ret = "CLR_E_NO_INTERRUPT";
                    break;
                case CLR_E_DISPATCHER_ACTIVE:
                    ret = "CLR_E_DISPATCHER_ACTIVE";
                    break;
                // The cases from 0xE0000000 to 0xE9000000 cover file, directory, volume, path and
                // handle errors, listed in the same ascending order as their constants.
                case CLR_E_FILE_IO:
                    ret = "CLR_E_FILE_IO";
                    break;
                case CLR_E_INVALID_DRIVER:
                    ret = "CLR_E_INVALID_DRIVER";
                    break;
                case CLR_E_FILE_NOT_FOUND:
                    ret = "CLR_E_FILE_NOT_FOUND";
                    break;
                case CLR_E_DIRECTORY_NOT_FOUND:
                    ret = "CLR_E_DIRECTORY_NOT_FOUND";
                    break;
                case CLR_E_VOLUME_NOT_FOUND:
                    ret = "CLR_E_VOLUME_NOT_FOUND";
                    break;
                case CLR_E_PATH_TOO_LONG:
                    ret = "CLR_E_PATH_TOO_LONG";
                    break;
                case CLR_E_DIRECTORY_NOT_EMPTY:
                    ret = "CLR_E_DIRECTORY_NOT_EMPTY";
                    break;
                case CLR_E_UNAUTHORIZED_ACCESS:
                    ret = "CLR_E_UNAUTHORIZED_ACCESS";
                    break;
                case CLR_E_PATH_ALREADY_EXISTS:
                    ret = "CLR_E_PATH_ALREADY_EXISTS";
                    break;
                case CLR_E_TOO_MANY_OPEN_HANDLES:
                    ret = "CLR_E_TOO_MANY_OPEN_HANDLES";
                    break;
                case CLR_E_NOT_SUPPORTED:
                    ret = "CLR_E_NOT_SUPPORTED";
                    break;
                case CLR_E_RESCHEDULE:
                    ret = "CLR_E_RESCHEDULE";
                    break;
                case CLR_E_OUT_OF_MEMORY:
                    ret = "CLR_E_OUT_OF_MEMORY";
                    break;
                case CLR_E_RESTART_EXECUTION:
                    ret = "CLR_E_RESTART_EXECUTION";
                    break;
                case CLR_E_INVALID_PARAMETER:
                    ret = "CLR_E_INVALID_PARAMETER";
                    break;
                case CLR_E_TIMEOUT:
                    ret = "CLR_E_TIMEOUT";
                    break;
                // CLR_E_FAIL is the largest listed code, 0xFF000000, which is -16777216 as an int;
                // a value with the same top byte but any nonzero lower bits falls through to
                // default.
                case CLR_E_FAIL:
                    ret = "CLR_E_FAIL";
                    break;
                /* CLR_S_ - used to schedule threads */
                case CLR_S_THREAD_EXITED:
                    // Status codes are matched the same way as errors; for example, an HResult of
                    // 0x03000000 gives "CLR_S_NO_READY_THREADS".
                    ret = "CLR_S_THREAD_EXITED";
                    break;
                case CLR_S_QUANTUM_EXPIRED:
                    ret = "CLR_S_QUANTUM_EXPIRED";
                    break;
                case CLR_S_NO_READY_THREADS:
                    ret = "CLR_S_NO_READY_THREADS";
                    break;
                case CLR_S_NO_THREADS:
                    ret = "CLR_S_NO_THREADS";
                    break;
                case CLR_S_RESTART_EXECUTION:
                    ret = "CLR_S_RESTART_EXECUTION";
                    break;

                // This must be an exact match: 0x81010001 differs from CLR_E_UNKNOWN_INSTRUCTION
                // only in its low bits, and here it yields "CLR_E_PARSER_BAD_TEXT_SIGNATURE".
                case CLR_E_PARSER_BAD_TEXT_SIGNATURE:
                    ret = "CLR_E_PARSER_BAD_TEXT_SIGNATURE";
                    break;
                case CLR_E_PARSER_BAD_CUSTOM_ATTRIBUTE:
                    ret = "CLR_E_PARSER_BAD_CUSTOM_ATTRIBUTE";
                    break;
                case CLR_E_PARSER_UNSUPPORTED_MULTIDIM_ARRAY:
                    ret = "CLR_E_PARSER_UNSUPPORTED_MULTIDIM_ARRAY";
                    break;
                case CLR_E_PARSER_UNKNOWN_MEMBER_REF:
                    ret = "CLR_E_PARSER_UNKNOWN_MEMBER_REF";
                    break;
                case CLR_E_PARSER_MISSING_FIELD:
                    ret = "CLR_E_PARSER_MISSING_FIELD";
                    break;
                case CLR_E_PARSER_MISSING_METHOD:
                    ret = "CLR_E_PARSER_MISSING_METHOD";
                    break;
                case CLR_E_PARSER_MISSING_INTERFACE:
                    ret = "CLR_E_PARSER_MISSING_INTERFACE";
                    break;
                case CLR_E_PARSER_MISSING_TOKEN:
                    ret = "CLR_E_PARSER_MISSING_TOKEN";
                    break;
                case CLR_E_PARSER_UNSUPPORTED_GENERICS:
                    ret = "CLR_E_PARSER_UNSUPPORTED_GENERICS";
                    break;
                // Reached for 0, which is also the value a missing m_HResult field produces, and
                // for any value not listed above; the returned string alone cannot tell these
                // cases apart.
                default:
                    ret = "UNKNOWN";
                    break;

            }
            // Nothing outside this call is written, so calls from several threads share only the
            // constants.
            return ret;

        }
    }



}
