/*
 * Exception that also shows an error popup with its message and code, but only once a
 * TutorialController instance exists.
 */
using UnityEngine;

public class TitanException : UnityException
{
    public TitanException(string message, int code = TitanErrorCode.UNKNOWN) : base(message)
    {
        if (TutorialController.Instance != null)
        {
            ErrorWindow.PopError(message, code);
        }
    }
}
