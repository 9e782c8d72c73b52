/*
 * One line of an account's attack log (AccountContext.AttackLog): when the character was attacked
 * and by whom.
 */
using System;

namespace VeldaLin.Services
{
    public class AttackLogEntry
    {
        public DateTime Time { get; set; }
        public string AttackerName { get; set; }
    }
}
