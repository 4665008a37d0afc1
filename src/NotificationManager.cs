using System;
using MinoTia.EVS.CTSEventing;

namespace MinoTia.EVS.CTSEdit
{
    /// <summary>Tells of each created or updated code system and value set on the service's console.</summary>
    public class NotificationManager
    {
        public static readonly NotificationManager Notification = new NotificationManager();

        public void NotifyCodeSystem(string codeSystemId, DateTime time, OperationType operation)
        {
            Console.WriteLine("Notification: code system " + codeSystemId + " " + operation + " at " + time);
        }

        public void NotifyValueSet(string valueSetId, DateTime time, OperationType operation)
        {
            Console.WriteLine("Notification: value set " + valueSetId + " " + operation + " at " + time);
        }
    }
}
