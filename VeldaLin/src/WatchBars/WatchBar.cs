/*
 * A bar of the account's toolbar that watches one value of the account: its own HP, MP, CP,
 * experience, load or shots, an inventory item, a skill or a macro. The default bars are Readonly
 * (they cannot be removed); IsEnabled tells whether a bar shows. A bar made for an account is
 * enabled and initialised at once; a bar read from a saved config gets its Context and Init when
 * the options take it over. The toolbar that draws the bars is not in this source, so Init has
 * nothing to set up.
 */
using System.Xml.Serialization;

namespace VeldaLin.WatchBars
{
    [XmlInclude(typeof(WatchBarSelfHP))]
    [XmlInclude(typeof(WatchBarSelfMP))]
    [XmlInclude(typeof(WatchBarSelfCP))]
    [XmlInclude(typeof(WatchBarSelfExp))]
    [XmlInclude(typeof(WatchBarSelfLoad))]
    [XmlInclude(typeof(WatchBarShots))]
    [XmlInclude(typeof(WatchBarInventoryItem))]
    [XmlInclude(typeof(WatchBarSkill))]
    [XmlInclude(typeof(WatchBarMacro))]
    public abstract class WatchBar
    {
        protected WatchBar()
        {
        }

        protected WatchBar(IAccountContext context)
        {
            Context = context;
            IsEnabled = true;
            Init();
        }

        public bool Readonly { get; set; }
        public bool IsEnabled { get; set; }

        [XmlIgnore]
        public IAccountContext Context { get; set; }

        public virtual void Init()
        {
        }
    }
}
