/*
 * Empty marker attribute placed on VoiceLinesData.VoiceLine Paths fields.
 */
using UnityEngine;

public class CustomVoiceLineAttribute : PropertyAttribute
{
}
