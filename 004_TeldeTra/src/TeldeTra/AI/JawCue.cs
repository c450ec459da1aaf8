/*
 * Jaw cue kinds, Call and Chatter, as selectable enum values.
 */
namespace TeldeTra.AI;

public enum JawCue { Call, Chatter }
