/*
 * Holds one PropertyChangedEventArgs per property name, each created once when the class is first
 * used. A setter can then raise PropertyChanged with a shared instance instead of allocating new
 * args on every change. Because each name comes from nameof on the field itself, the PropertyName
 * string is exactly the field's spelling and case. Handlers that compare names must therefore
 * match these spellings, such as "benutzername" or "id", character for character.
 */
using System.ComponentModel;

namespace One
{
    /// <summary>
    /// Cached event args for the DTO properties that raise PropertyChanged, one per property name.
    /// </summary>
    internal static class PropertyChangedArgs
    {
        /// <summary>
        /// Inside this class, nameof(Error) names this field, so the args carry "Error".
        /// </summary>
        internal static readonly PropertyChangedEventArgs Error = new PropertyChangedEventArgs(nameof(Error));
        internal static readonly PropertyChangedEventArgs IsEreigniszeitpunktVorhanden = new PropertyChangedEventArgs(nameof(IsEreigniszeitpunktVorhanden));
        internal static readonly PropertyChangedEventArgs IsLiked = new PropertyChangedEventArgs(nameof(IsLiked));
        internal static readonly PropertyChangedEventArgs Likes = new PropertyChangedEventArgs(nameof(Likes));
        /// <summary>
        /// The list is in ordinal order, with capitals before lowercase. New names should keep that
        /// order so duplicates stay easy to spot.
        /// </summary>
        internal static readonly PropertyChangedEventArgs benutzername = new PropertyChangedEventArgs(nameof(benutzername));
        internal static readonly PropertyChangedEventArgs chatId = new PropertyChangedEventArgs(nameof(chatId));
        internal static readonly PropertyChangedEventArgs countMessages = new PropertyChangedEventArgs(nameof(countMessages));
        internal static readonly PropertyChangedEventArgs createdAt = new PropertyChangedEventArgs(nameof(createdAt));
        internal static readonly PropertyChangedEventArgs creator = new PropertyChangedEventArgs(nameof(creator));
        internal static readonly PropertyChangedEventArgs ereigniszeitpunkt = new PropertyChangedEventArgs(nameof(ereigniszeitpunkt));
        internal static readonly PropertyChangedEventArgs formattedCreatedAt = new PropertyChangedEventArgs(nameof(formattedCreatedAt));
        internal static readonly PropertyChangedEventArgs formattedEreigniszeitpunkt = new PropertyChangedEventArgs(nameof(formattedEreigniszeitpunkt));
        internal static readonly PropertyChangedEventArgs formattedLastActivity = new PropertyChangedEventArgs(nameof(formattedLastActivity));
        internal static readonly PropertyChangedEventArgs formattedLastActivityShort = new PropertyChangedEventArgs(nameof(formattedLastActivityShort));
        internal static readonly PropertyChangedEventArgs formattedName = new PropertyChangedEventArgs(nameof(formattedName));
        internal static readonly PropertyChangedEventArgs gruppenChat = new PropertyChangedEventArgs(nameof(gruppenChat));
        /// <summary>
        /// Lowercase "id" is the exact PropertyName raised. A handler comparing against "Id" would
        /// not match.
        /// </summary>
        internal static readonly PropertyChangedEventArgs id = new PropertyChangedEventArgs(nameof(id));
        internal static readonly PropertyChangedEventArgs image = new PropertyChangedEventArgs(nameof(image));
        internal static readonly PropertyChangedEventArgs isEinzelchat = new PropertyChangedEventArgs(nameof(isEinzelchat));
        internal static readonly PropertyChangedEventArgs isPatientVorhanden = new PropertyChangedEventArgs(nameof(isPatientVorhanden));
        internal static readonly PropertyChangedEventArgs isUngelesen = new PropertyChangedEventArgs(nameof(isUngelesen));
        internal static readonly PropertyChangedEventArgs lastActivity = new PropertyChangedEventArgs(nameof(lastActivity));
        internal static readonly PropertyChangedEventArgs lastMessage = new PropertyChangedEventArgs(nameof(lastMessage));
        internal static readonly PropertyChangedEventArgs nachname = new PropertyChangedEventArgs(nameof(nachname));
        internal static readonly PropertyChangedEventArgs name = new PropertyChangedEventArgs(nameof(name));
        internal static readonly PropertyChangedEventArgs participants = new PropertyChangedEventArgs(nameof(participants));
        internal static readonly PropertyChangedEventArgs patient = new PropertyChangedEventArgs(nameof(patient));
        internal static readonly PropertyChangedEventArgs patientId = new PropertyChangedEventArgs(nameof(patientId));
        internal static readonly PropertyChangedEventArgs status = new PropertyChangedEventArgs(nameof(status));
        internal static readonly PropertyChangedEventArgs user = new PropertyChangedEventArgs(nameof(user));
        /// <summary>
        /// Adding a property means adding a field whose name is exactly the DTO property's name.
        /// nameof then keeps the two in step.
        /// </summary>
        internal static readonly PropertyChangedEventArgs vorname = new PropertyChangedEventArgs(nameof(vorname));
    }
}
