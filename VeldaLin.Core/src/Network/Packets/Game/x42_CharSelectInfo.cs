/*
 * CharSelectInfo: the account's characters, kept in CharactersList (Id is the object id). With
 * none a character must be made (CharacterCreationRequested, and isInCharacterCreation is set
 * until the next list or the end of the session); the character the options name
 * (CharacterName), or else the only one, is selected; otherwise a person must choose
 * (CharacterSelectionReceived).
 */
using System;
using VeldaLin.Entities;
using VeldaLin.Events;

namespace VeldaLin.Network.Packets.Game
{
    public static class x42_CharSelectInfo
    {
        public static void handle(byte[] frame, IAccountContext context)
        {
            PacketReader reader = new PacketReader(frame, 3);
            int count = reader.ReadC();
            string wanted = context.options.CharacterName;
            int slot = count == 1 ? 0 : -1;
            context.CharactersList.ClearSafe();
            for (int i = 0; i < count; i++)
            {
                // S name, D objectId, D race, D classId, D sex, D level
                L2Entity character = new L2Entity { Name = reader.ReadS(), Id = reader.ReadD() };
                reader.ReadD();
                reader.ReadD();
                reader.ReadD();
                reader.ReadD();
                context.CharactersList.AddSafe(character);
                if (!string.IsNullOrEmpty(wanted) && string.Equals(character.Name, wanted, StringComparison.OrdinalIgnoreCase))
                    slot = i;
            }

            context.isInCharacterCreation = count == 0;
            if (count == 0)
                context.EventBus?.Publish(new CharacterCreationRequested());
            else if (slot < 0)
                context.EventBus?.Publish(new CharacterSelectionReceived());
            else
                context.Send.CharacterSelect(slot);
        }
    }
}
