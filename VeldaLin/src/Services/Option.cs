/*
 * Keeps the per-account editor state behind the settings UI and turns the account's skills,
 * inventory and automation lists into filtered, sorted WPF views. CreateHostCollections builds the
 * views over account data and seeds the default toolbar bars, and OnContextAttached binds the
 * combat, script and variable views over the profile's own lists. The watch bar methods add,
 * re-enable, move, remove or reset bars in WatchBarsList and refresh the toolbar view after each
 * change. When a saved profile is applied, ApplyScripts and ApplyWatchBars rebind every loaded
 * object to this account. TrySaveEditedCombatZone rewrites one XML element through the base
 * class's save snapshot steps.
 */
using VeldaLin.JavaScript;
using VeldaLin.Entities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using System.Xml.Linq;
using System.Xml.Serialization;
using VeldaLin.Enums;
using VeldaLin.Options;
using VeldaLin.Platform;
using VeldaLin.Queues;
using VeldaLin.WatchBars;

namespace VeldaLin.Services
{
    /// <summary>
    /// Most members carry XmlIgnore, so XmlSerializer leaves them out; ScriptsList and
    /// WatchBarsList are public and unmarked. Many setters go through SetEditorField or SetField
    /// from OptionModel, while plain auto-properties such as delayPartyHealItem raise no change
    /// notification at all.
    /// </summary>
    public class Option : OptionModel
    {
        [XmlIgnore]
        public bool AddPoints { get; set; }

        /// <summary>
        /// Holds name of active character when UI changes selected profile.
        /// </summary>
        [XmlIgnore]
        public string CurrentName { get; set; }

        /// <summary>
        /// Holds name of selected character when UI set default profile.
        /// </summary>
        [XmlIgnore]
        public string SelectedName { get; set; }

        /// <summary>
        /// Delay between any buff cast when auto casting buffs. (second)
        /// </summary>
        /// <remarks>30 seconds</remarks>
        private int _delayPartyBuffs = 30;
        [XmlIgnore]
        public int delayPartyBuffs
        {
            get { return _delayPartyBuffs; }
            set { SetEditorField(ref _delayPartyBuffs, value, nameof(delayPartyBuffs)); }
        }

        private bool _chBoxIsAutoPartyBuffs;
        [XmlIgnore]
        public bool ChBoxIsAutoPartyBuffs
        {
            get { return _chBoxIsAutoPartyBuffs; }
            set { SetEditorField(ref _chBoxIsAutoPartyBuffs, value, nameof(ChBoxIsAutoPartyBuffs)); }
        }

        /// <summary>
        /// Delay between any self buff cast when auto casting buffs.
        /// </summary>
        /// <remarks>Default 30 seconds</remarks>
        private int _delaySelfBuff = 30;
        [XmlIgnore]
        public int delaySelfBuff
        {
            get { return _delaySelfBuff; }
            set { SetEditorField(ref _delaySelfBuff, value, nameof(delaySelfBuff)); }
        }

        private int _minMpPercent;
        [XmlIgnore]
        public int minMpPercent
        {
            get { return _minMpPercent; }
            set { SetEditorField(ref _minMpPercent, value, nameof(minMpPercent)); }
        }
        /// <summary>
        /// Defaults to 50, the same starting value as the other heal percent thresholds in this
        /// class.
        /// </summary>
        private int _percentsPartyHealItem = 50;

        /// <summary>
        /// Filtered in CreateHostCollections down to the PartyItemHeal entries of AutoItemsList.
        /// </summary>
        [XmlIgnore]
        public CollectionViewSource vsPartyHealItem { get; set; } = new CollectionViewSource();

        /// <summary>
        /// Min percent trigger for party healing item usage.
        /// </summary>
        [XmlIgnore]
        public int percentsPartyHealItem
        {
            get { return _percentsPartyHealItem; }
            set { SetEditorField(ref _percentsPartyHealItem, value, nameof(percentsPartyHealItem)); }
        }

        /// <summary>
        /// Minimum delay between party healing item uses.
        /// </summary>
        [XmlIgnore]
        public int delayPartyHealItem { get; set; }
        /// <summary>
        /// Party item heal using timer.
        /// </summary>
        [XmlIgnore]
        public bool useTimerPartyHealItem { get; set; }

        private L2HealTypes _partyL2HealItemType;
        [XmlIgnore]
        public L2HealTypes PartyL2HealItemType
        {
            get { return _partyL2HealItemType; }
            set { SetEditorField(ref _partyL2HealItemType, value, nameof(PartyL2HealItemType)); }
        }

        [XmlIgnore]
        public L2Item CbPartyHealSelectedItem { get; set; }

        private int _percentsPartyHeal = 50;
        /// <summary>
        /// Below this value party member will be healed.
        /// </summary>
        [XmlIgnore]
        public int percentsPartyHeal
        {
            get { return _percentsPartyHeal; }
            set { SetEditorField(ref _percentsPartyHeal, value, nameof(percentsPartyHeal)); }
        }


        private int _percentsSelfHeal = 50;
        /// <summary>
        /// Below this value hp character will stop combat cast skills and heal himself.
        /// </summary>
        [XmlIgnore]
        public int percentsSelfHeal
        {
            get { return _percentsSelfHeal; }
            set { SetEditorField(ref _percentsSelfHeal, value, nameof(percentsSelfHeal)); }
        }

        /// <summary>
        /// Plain auto-property: unlike the heal thresholds it has no backing field and starts at 0.
        /// </summary>
        [XmlIgnore]
        public int percentsCombatSimpleMP { get; set; }

        private int _percentsMassHeal = 50;
        /// <summary>
        /// Below this value will mass heal all party member.
        /// </summary>
        [XmlIgnore]
        public int percentsMassHeal
        {
            get { return _percentsMassHeal; }
            set { SetEditorField(ref _percentsMassHeal, value, nameof(percentsMassHeal)); }
        }

        private int _massHealChrCount = 3;
        /// <summary>
        /// Threshold for use mass heal instead of single target heal
        /// </summary>
        [XmlIgnore]
        public int massHealChrCount
        {
            get { return _massHealChrCount; }
            set { SetEditorField(ref _massHealChrCount, value, nameof(massHealChrCount)); }
        }

        /// <summary>
        /// Timer (ms) for delay between pet buffs if used automatically
        /// </summary>
        [XmlIgnore]
        public int delayPetBuffs { get; set; }

        private  int _percentsSelfHealItem = 50;
        /// <summary>        
        /// Below this value item of character self will be healed. 
        /// </summary>
        [XmlIgnore]
        public int percentsSelfHealItem
        {
            get { return _percentsSelfHealItem; }
            set { SetEditorField(ref _percentsSelfHealItem, value, nameof(percentsSelfHealItem)); }
        }

        /// <summary>
        /// Min delay between target self item heal (ms)
        /// </summary>
        [XmlIgnore]
        public int delaySelfHealItem { get; set; }

        /// <summary>
        /// Backing flag read directly by the vsCombatSkillPicker filter; the setter refreshes that
        /// view after storing it.
        /// </summary>
        private bool _showAllCombatSkills;
        [XmlIgnore]
        public bool ShowAllCombatSkills
        {
            get { return _showAllCombatSkills; }
            set
            {
                // Returning on an unchanged value skips both the notification and a needless
                // refresh of the picker.
                if (_showAllCombatSkills == value)
                {
                    return;
                }

                // The field must be stored before the refresh below, because the filter reads
                // _showAllCombatSkills while it re-evaluates each skill.
                SetEditorField(ref _showAllCombatSkills, value, nameof(ShowAllCombatSkills));
                vsCombatSkillPicker.View?.Refresh();
            }
        }

        /// <summary>
        /// Example: a skill with IsBuff false passes; a buff skill, or null, is hidden from the
        /// combat picker unless ShowAllCombatSkills is on.
        /// </summary>
        public static bool IsCombatPickerSkill(L2Skill skill)
        {
            return skill != null && !skill.IsBuff;
        }

        private bool _showAllBuffSkills;
        [XmlIgnore]
        public bool ShowAllBuffSkills
        {
            get { return _showAllBuffSkills; }
            set
            {
                if (_showAllBuffSkills == value)
                {
                    return;
                }

                // Both buff pickers read this flag through IsSkillOfferedForBuff, so both views
                // are refreshed once the value is stored.
                SetEditorField(ref _showAllBuffSkills, value, nameof(ShowAllBuffSkills));
                vsSelfBuffSkills.View?.Refresh();
                vsPartyBuffSkills.View?.Refresh();
            }
        }

        /// <summary>
        /// Decides buff picker membership without looking at IsActive or the show-all flag. Traces:
        /// OfferedAsSelfBuff true gives self true and party false, even when IsBuff is false; a
        /// non-buff gives false for both; a buff with BuffScope Self gives self true and party
        /// false; any other buff gives true for both.
        /// </summary>
        public static bool IsBuffPickerSkill(L2Skill skill, bool forParty)
        {
            // Skills explicitly offered as self buffs go to the self picker only.
            if (skill != null && skill.OfferedAsSelfBuff)
            {
                return !forParty;
            }

            // Self-scoped buffs live in the self picker only; other buffs are offered in both.
            if (skill == null || !skill.IsBuff)
            {
                return false;
            }

            // Reached only for non-null buffs: the self picker takes all of them, the party picker
            // drops the Self scope.
            return !forParty || skill.BuffScope != SkillBuffScope.Self;
        }

        /// <summary>
        /// Whether skill belongs in a specific buff-offer filter picker. "Show all active skills"
        /// bypasses buff filters.
        /// </summary>
        private bool IsSkillOfferedForBuff(L2Skill skill, bool forParty)
        {
            if (skill == null)
            {
                return false;
            }

            // Inactive skills are always rejected, even with ShowAllBuffSkills on; the show-all
            // flag only bypasses IsBuffPickerSkill.
            return skill.IsActive && (_showAllBuffSkills || IsBuffPickerSkill(skill, forParty));
        }

        /// <summary>
        /// Toolbar self-heal combo.
        /// </summary>
        [XmlIgnore]
        public L2Skill CbSelfHealSelectedSkill { get; set; }

        private L2HealTypes _selfL2HealType;
        [XmlIgnore]
        public L2HealTypes SelfL2HealType
        {
            get { return _selfL2HealType; }
            set { SetEditorField(ref _selfL2HealType, value, nameof(SelfL2HealType)); }
        }

        private L2HealTypes _selfL2HealItemType;
        [XmlIgnore]
        public L2HealTypes SelfL2HealItemType
        {
            get { return _selfL2HealItemType; }
            set { SetEditorField(ref _selfL2HealItemType, value, nameof(SelfL2HealItemType)); }
        }

        [XmlIgnore]
        public L2Item CbSelfHealSelectedItem { get; set; }
        /// <summary>
        /// Self item heal using timer.
        /// </summary>
        [XmlIgnore]
        public bool useTimerSelfHealItem { get; set; }

        /// <summary>
        /// Set without change notification; the setter below only stores the value and may switch
        /// ChBoxIsAutoSelfBuffs off.
        /// </summary>
        private L2Skill _cbSelfBuffsSelectedSkill;
        /// <summary>
        /// Skill selected from combo box for self buff.
        /// </summary>
        [XmlIgnore]
        public L2Skill CbSelfBuffsSelectedSkill
        {
            get
            {
                return _cbSelfBuffsSelectedSkill;
            }
            set
            {
                _cbSelfBuffsSelectedSkill = value;

                // Synthetic skills have no real cast, so auto self buffs are switched off.
                if (value != null && value.IsSynthetic)
                {
                    // Only turns the flag off; choosing a non-synthetic skill afterwards leaves it
                    // off until it is set again.
                    ChBoxIsAutoSelfBuffs = false;
                }
            }
        }

        /// <summary>
        /// Toolbar widget item combo. Not persisted.
        /// </summary>
        [XmlIgnore]
        public L2Item CbWidgetSelectedItem { get; set; }

        private bool _chBoxIsAutoSelfBuffs;
        [XmlIgnore]
        public bool ChBoxIsAutoSelfBuffs
        {
            get
            {
                return _chBoxIsAutoSelfBuffs;
            }
            set
            {
                SetEditorField(ref _chBoxIsAutoSelfBuffs, value, nameof(ChBoxIsAutoSelfBuffs));
            }
        }

        /// <summary>
        /// Only auto mode pet.
        /// </summary>
        [XmlIgnore]
        public bool ChBoxIsAutoPetBuffs { get; set; }

        private L2HealTypes _partyL2HealType;
        /// <summary>
        /// Party heal type, Only HP/MP
        /// </summary>
        [XmlIgnore]
        public L2HealTypes PartyL2HealType
        {
            get { return _partyL2HealType; }
            set { SetEditorField(ref _partyL2HealType, value, nameof(PartyL2HealType)); }
        }

        [XmlIgnore]
        public L2Skill CbPartyHealSelectedSkill { get; set; }

        [XmlIgnore]
        public L2Skill CbPartyBuffsSelectedSkill { get; set; }

        private L2HealTypes _massL2HealType;
        [XmlIgnore]
        public L2HealTypes MassL2HealType
        {
            get { return _massL2HealType; }
            set { SetEditorField(ref _massL2HealType, value, nameof(MassL2HealType)); }
        }

        [XmlIgnore]
        public L2Skill CbMassHealSelectedSkill { get; set; }

        [XmlIgnore]
        public L2Skill CbCombatSkillsSimpleSelectedItem { get; set; }

        private int _combatSkillRepeatDelaySeconds;
        /// <summary>
        /// Delay in seconds for repeating the simple combat skill.
        /// </summary>
        [XmlIgnore]
        public int CombatSkillRepeatDelaySeconds
        {
            get { return _combatSkillRepeatDelaySeconds; }
            set { SetEditorField(ref _combatSkillRepeatDelaySeconds, value, nameof(CombatSkillRepeatDelaySeconds)); }
        }

        private bool _chBoxIsRepeatCombatSkillSimple;
        [XmlIgnore]
        public bool ChBoxIsRepeatCombatSkillSimple
        {
            get { return _chBoxIsRepeatCombatSkillSimple; }
            set { SetEditorField(ref _chBoxIsRepeatCombatSkillSimple, value, nameof(ChBoxIsRepeatCombatSkillSimple)); }
        }

        [XmlIgnore]
        public bool ChBoxIsTargetDeadCombatSkillSimple { get; set; }

        [XmlIgnore]
        public CombatSkill CombatSkillSelectedItem { get; set; }

        [XmlIgnore]
        public CombatSkill CombatSkillAdvSelectedItem { get; set; }

        [XmlIgnore]
        public AutoSkill AutoSkillSelectedItem { get; set; }

        [XmlIgnore]
        public L2Skill CbCombatSkillsAdvSelectedItem { get; set; }

        [XmlIgnore]
        public bool ChBoxIsRepeatCombatSkillAdv { get; set; }

        [XmlIgnore]
        public L2Skill CbPetBuffsSelectedSkill { get; set; }

        [XmlIgnore]
        public L2MobSettings dgMobSettingsSelected { get; set; }

        [XmlIgnore]
        public Script cbSelectedScript { get; set; }

        /// <summary>
        /// Reinterprets the base class's context as AccountContext; the cast fails at run time
        /// with InvalidCastException if the object is some other type.
        /// </summary>
        private AccountContext Account
        {
            get { return (AccountContext)context; }
        }

        #region Properties for complex controls
        /// <summary>
        /// Each view in this region gets its Source, and usually a Filter, in CreateHostCollections
        /// or OnContextAttached; before that it has no source.
        /// </summary>
        [XmlIgnore]
        public CollectionViewSource vsSelfHealItem { get; set; } = new CollectionViewSource();
        /// <summary>
        /// Joins the summon skill and summon item views through two CollectionContainers, plus any
        /// synthetic entries added directly by RestoreAutoSummonSelection.
        /// </summary>
        [XmlIgnore]
        public CompositeCollection AutoSummonList { get; set; } = new CompositeCollection();
        [XmlIgnore]
        public CollectionViewSource vsOptionsSkillsList { get; set; } = new CollectionViewSource();
        [XmlIgnore]
        public CollectionViewSource vsSelfBuffSkills { get; set; } = new CollectionViewSource();
        [XmlIgnore]
        public CollectionViewSource vsPartyBuffSkills { get; set; } = new CollectionViewSource();
        // Skill picker for the combat-skill toolbar, filtered apart from vsOptionsSkillsList.
        [XmlIgnore]
        public CollectionViewSource vsCombatSkillPicker { get; set; } = new CollectionViewSource();
        [XmlIgnore]
        public CollectionViewSource vsSelfHeal { get; set; } = new CollectionViewSource();
        [XmlIgnore]
        public CollectionViewSource vsHealItems { get; set; } = new CollectionViewSource();
        [XmlIgnore]
        public CollectionViewSource vsWidgetItem { get; set; } = new CollectionViewSource();
        [XmlIgnore]
        public CollectionViewSource vsCleanupItems { get; set; } = new CollectionViewSource();
        [XmlIgnore]
        public CollectionViewSource vsSelfBuff { get; set; } = new CollectionViewSource();
        [XmlIgnore]
        public CollectionViewSource vsToolbarWidget { get; set; } = new CollectionViewSource();
        [XmlIgnore]
        public CollectionViewSource vsPartyHeal { get; set; } = new CollectionViewSource();
        [XmlIgnore]
        public CollectionViewSource vsPartyBuff { get; set; } = new CollectionViewSource();
        [XmlIgnore]
        public CollectionViewSource vsMassHeal { get; set; } = new CollectionViewSource();
        [XmlIgnore]
        public CollectionViewSource vsCombatItemsList { get; set; } = new CollectionViewSource();
        [XmlIgnore]
        public CollectionViewSource vsCombatSkillsList { get; set; } = new CollectionViewSource();
        [XmlIgnore]
        public CollectionViewSource vsCombatSkillsSimpleList { get; set; } = new CollectionViewSource();
        [XmlIgnore]
        public CollectionViewSource vsCombatSkillsAdvList { get; set; } = new CollectionViewSource();
        [XmlIgnore]
        public CollectionViewSource vsPetBuff { get; set; } = new CollectionViewSource();

        [XmlIgnore]
        public CollectionViewSource cbOptionsAvailableScriptsList { get; set; } = new CollectionViewSource();

        /// <summary>
        /// Assigned in CreateHostCollections with the account; ApplyScripts refills this same
        /// instance instead of replacing it.
        /// </summary>
        public ScriptsCollection<Script> ScriptsList { get; set; }

        [XmlIgnore]
        public CollectionViewSource vsScriptsList { get; set; } = new CollectionViewSource();
        [XmlIgnore]
        public CollectionViewSource VsJsVariables { get; set; } = new CollectionViewSource();
        /// <summary>
        /// Private views that feed AutoSummonList through _summonSkillsContainer and
        /// _summonItemsContainer.
        /// </summary>
        private readonly CollectionViewSource _vsSummonSkills = new CollectionViewSource();
        private readonly CollectionViewSource _vsSummonItems = new CollectionViewSource();
        private readonly CollectionContainer _summonSkillsContainer = new CollectionContainer();
        private readonly CollectionContainer _summonItemsContainer = new CollectionContainer();
        #endregion

        /// <summary>
        /// Created with the object, so it exists even before a context is attached; ApplyWatchBars
        /// and ResetWatchBars clear and refill this same instance.
        /// </summary>
        public WatchBarCollection<WatchBar> WatchBarsList { get; set; } = new WatchBarCollection<WatchBar>();
        /// <summary>
        /// Lock object handed to CollectionSynchronization for WatchBarsList in OnContextAttached.
        /// </summary>
        private readonly object _lockWatchBars = new object();

        /// <summary>
        /// Leaves context unattached; TryRepairXml uses it to create a blank Option.
        /// </summary>
        public Option()
        {
        }

        public Option(AccountContext context)
        {
            AttachContext(context);
        }

        /// <summary>
        /// Builds every account-backed view: skills from account.SkillsList, items from
        /// account.Inventory, and automation entries from AutoSkillsList and AutoItemsList, each
        /// with its sort and filter. It also seeds the seven default watch bars and captures the
        /// mob settings view.
        /// </summary>
        protected override void CreateHostCollections()
        {
            var account = Account;
            ScriptsList = new ScriptsCollection<Script>(account);

            // Default toolbar order is the five self bars, one inventory bar, then shots; only the
            // inventory bar is not Readonly, so RemoveWatchBar can delete it.
            WatchBarsList.AddSafe(new WatchBarSelfHP(account) { Readonly = true });
            WatchBarsList.AddSafe(new WatchBarSelfMP(account) { Readonly = true });
            WatchBarsList.AddSafe(new WatchBarSelfCP(account) { Readonly = true });
            WatchBarsList.AddSafe(new WatchBarSelfExp(account) { Readonly = true });
            WatchBarsList.AddSafe(new WatchBarSelfLoad(account) { Readonly = true });
            WatchBarsList.AddSafe(new WatchBarInventoryItem(account) { ItemId = 57, Readonly = false });
            WatchBarsList.AddSafe(new WatchBarShots(account) { Readonly = true });

            // Name-sorted skill list; OptionsSkillsListFilter rejects inactive skills.
            vsOptionsSkillsList.Source = account.SkillsList;
            vsOptionsSkillsList.SortDescriptions.Add(new System.ComponentModel.SortDescription("Name", System.ComponentModel.ListSortDirection.Ascending));
            vsOptionsSkillsList.Filter += OptionsSkillsListFilter;

            vsCombatSkillPicker.Source = account.SkillsList;
            vsCombatSkillPicker.SortDescriptions.Add(new System.ComponentModel.SortDescription("Name", System.ComponentModel.ListSortDirection.Ascending));
            // This inline filter reads _showAllCombatSkills each time it runs, which is why
            // ShowAllCombatSkills refreshes this view.
            vsCombatSkillPicker.Filter += (sender, e) =>
            {
                // Buff-marked skills stay out unless "show all" is checked.
                e.Accepted = e.Item is L2Skill skill
                             && skill.IsActive
                             && (_showAllCombatSkills || IsCombatPickerSkill(skill));
            };

            // The self and party buff pickers share one source but call IsSkillOfferedForBuff with
            // a different forParty flag.
            vsSelfBuffSkills.Source = account.SkillsList;
            vsSelfBuffSkills.SortDescriptions.Add(new System.ComponentModel.SortDescription("Name", System.ComponentModel.ListSortDirection.Ascending));
            vsSelfBuffSkills.Filter += (sender, e) =>
            {
                e.Accepted = IsSkillOfferedForBuff(e.Item as L2Skill, forParty: false);
            };

            vsPartyBuffSkills.Source = account.SkillsList;
            vsPartyBuffSkills.SortDescriptions.Add(new System.ComponentModel.SortDescription("Name", System.ComponentModel.ListSortDirection.Ascending));
            vsPartyBuffSkills.Filter += (sender, e) =>
            {
                // Self-scoped buffs are filtered out of the party picker.
                e.Accepted = IsSkillOfferedForBuff(e.Item as L2Skill, forParty: true);
            };

            // Self item heal automation: SelfItemHealListFilter keeps only AutoItem entries of
            // type Self.
            vsSelfHealItem.Source = AutoItemsList;
            vsSelfHealItem.Filter += SelfItemHealListFilter;

            // Heal item picker over the whole inventory minus equipped gear.
            vsHealItems.Source = account.Inventory;
            vsHealItems.Filter += SelfHealItemsListFilter;

            // The widget picker has no filter, so it lists every inventory item; the cleanup
            // picker drops equipped, enchanted and augmented items.
            vsWidgetItem.Source = account.Inventory;
            vsCleanupItems.Source = account.Inventory;
            vsCleanupItems.Filter += CleanupItemsFilter;

            // Toolbar view over WatchBarsList; RefreshToolbarWidgets refreshes it after each bar
            // change.
            vsToolbarWidget.Source = WatchBarsList;

            // The AutoSkillsList views below split one list by SkillType: Self, SelfBuff,
            // PartyMemberHeal, PartyBuff, PartyMassHeal and PetBuff.
            vsSelfHeal.Source = AutoSkillsList;
            vsSelfHeal.Filter += SelfHealListFilter;

            vsSelfBuff.Source = AutoSkillsList;
            vsSelfBuff.Filter += SelfBuffListFilter;

            vsPartyHealItem.Source = AutoItemsList;
            vsPartyHealItem.Filter += (sender, e) =>
            {
                e.Accepted = e.Item is PartyItemHeal;
            };

            vsPartyHeal.Source = AutoSkillsList;
            vsPartyHeal.Filter += PartyHealListFilter;

            vsPartyBuff.Source = AutoSkillsList;
            vsPartyBuff.Filter += PartyBuffListFilter;

            vsMassHeal.Source = AutoSkillsList;
            vsMassHeal.Filter += MassHealListFilter;

            vsPetBuff.Source = AutoSkillsList;
            vsPetBuff.Filter += PetBuffListFilter;

            // Summon pickers list only ids defined in SummonSkills and SummonItems, minus entries
            // already added to AutoSummonList directly.
            _vsSummonSkills.Source = account.SkillsList;
            _vsSummonSkills.Filter += SummonSkillsFilter;
            _vsSummonItems.Source = account.Inventory;
            _vsSummonItems.Filter += SummonItemsFilter;

            // The composite holds the filtered views, not the raw lists, so it shows only what the
            // summon filters accept.
            _summonSkillsContainer.Collection = _vsSummonSkills.View;
            AutoSummonList.Add(_summonSkillsContainer);
            _summonItemsContainer.Collection = _vsSummonItems.View;
            AutoSummonList.Add(_summonItemsContainer);

            // Default view of MobSettingsList, which TbMobSearch filters; OnMobSettingsReplaced
            // fetches it again when the list is replaced.
            IcvMobSettings = CollectionViewSource.GetDefaultView(MobSettingsList);
        }

        /// <summary>
        /// Binds views over the profile's own lists: combat items and skills, scripts and JS
        /// variables. The simple and advanced combat views share CombatSkillsList and split it by
        /// type and isAdvanced.
        /// </summary>
        protected override void OnContextAttached()
        {
            vsCombatItemsList.Source = CombatItemsList;
            vsCombatSkillsList.Source = CombatSkillsList;
            vsCombatSkillsSimpleList.Source = CombatSkillsList;
            vsCombatSkillsSimpleList.Filter += CombatSkillSimpleListFilter;
            vsCombatSkillsAdvList.Source = CombatSkillsList;
            vsCombatSkillsAdvList.Filter += CombatSkillAdvListFilter;
            vsScriptsList.Source = ScriptsList;
            CollectionSynchronization.EnableFor(WatchBarsList, _lockWatchBars);
            VsJsVariables.Source = JsVariablesList;
        }

        /// <summary>
        /// Adds an inventory item watch bar for the selected item, ignoring duplicates.
        /// </summary>
        /// <param name="item">The selected inventory item.</param>
        /// <returns>True when a new watch bar was added; otherwise false.</returns>
        public bool AddInventoryWatchBar(L2Item item)
        {
            // A null item or list returns false and changes nothing.
            if (item == null || WatchBarsList == null)
            {
                return false;
            }

            // Duplicates are matched on ItemId; a matching bar is re-enabled and the toolbar
            // refreshed, but false is returned because nothing was added.
            var existing = WatchBarsList.FirstOrDefault(i => i is WatchBarInventoryItem existingItem && existingItem.ItemId == item.Id);
            if (existing != null)
            {
                existing.IsEnabled = true;
                RefreshToolbarWidgets();
                return false;
            }

            // Context is set in the initializer and Init runs on the new bar before AddSafe puts
            // it in the list.
            var watchBar = new WatchBarInventoryItem
            {
                ItemId = item.Id,
                IsEnabled = true,
                Context = Account
            };
            watchBar.Init();
            WatchBarsList.AddSafe(watchBar);
            RefreshToolbarWidgets();
            RaisePropertyChanged(nameof(WatchBarsList));
            return true;
        }

        /// <summary>
        /// Adds a skill bar for the selected skill, ignoring duplicates by runtime skill id.
        /// </summary>
        /// <param name="skill">The selected skill.</param>
        /// <returns>True when a new watch bar was added; otherwise false.</returns>
        public bool AddSkillWatchBar(L2Skill skill)
        {
            // Inactive skills are refused as well as null ones.
            if (skill == null || !skill.IsActive || WatchBarsList == null)
            {
                return false;
            }

            // Searches a Snapshot of the list and matches on SkillId. Example: adding a skill
            // whose Id already has a WatchBarSkill re-enables that bar and returns false.
            var existing = WatchBarsList.Snapshot().OfType<WatchBarSkill>().FirstOrDefault(candidate =>
                candidate.SkillId == skill.Id);
            if (existing != null)
            {
                existing.IsEnabled = true;
                RefreshToolbarWidgets();
                return false;
            }

            // Built with the account constructor; unlike AddInventoryWatchBar, no Init call is
            // made here.
            var watchBar = new WatchBarSkill(Account) { SkillId = skill.Id };
            WatchBarsList.AddSafe(watchBar);
            RefreshToolbarWidgets();
            RaisePropertyChanged(nameof(WatchBarsList));
            return true;
        }

        /// <summary>
        /// Adds a macro bar for the selected macro, ignoring duplicate macro ids.
        /// </summary>
        /// <param name="macro">Selected macro.</param>
        /// <returns>True when a new watch bar was added; otherwise false.</returns>
        public bool AddMacroWatchBar(L2Macro macro)
        {
            if (macro == null || WatchBarsList == null)
            {
                return false;
            }

            // Same duplicate rule as for skills, keyed on MacroId.
            var existing = WatchBarsList.Snapshot().OfType<WatchBarMacro>().FirstOrDefault(candidate => candidate.MacroId == macro.Id);
            if (existing != null)
            {
                existing.IsEnabled = true;
                RefreshToolbarWidgets();
                return false;
            }

            var watchBar = new WatchBarMacro(Account) { MacroId = macro.Id };
            WatchBarsList.AddSafe(watchBar);
            RefreshToolbarWidgets();
            RaisePropertyChanged(nameof(WatchBarsList));
            return true;
        }

        public bool RemoveWatchBar(WatchBar watchBar)
        {
            // Readonly bars, which include every default bar except the inventory one, are never
            // removed.
            if (watchBar == null || watchBar.Readonly || WatchBarsList == null)
            {
                return false;
            }

            // Only bars that belong to this profile's list can be removed.
            if (!WatchBarsList.Contains(watchBar))
            {
                return false;
            }

            WatchBarsList.RemoveSafe(watchBar);
            RefreshToolbarWidgets();
            RaisePropertyChanged(nameof(WatchBarsList));
            return true;
        }

        public bool MoveWatchBar(WatchBar watchBar, int insertionIndex)
        {
            // MoveSafe runs only after the null checks pass; when it returns false the view is
            // neither refreshed nor notified. insertionIndex is passed to it unchanged.
            if (watchBar == null || WatchBarsList == null || !WatchBarsList.MoveSafe(watchBar, insertionIndex))
            {
                return false;
            }

            RefreshToolbarWidgets();
            RaisePropertyChanged(nameof(WatchBarsList));
            return true;
        }

        /// <summary>
        /// Restores the same seven default bars as CreateHostCollections and drops every user bar;
        /// nothing that was cleared is kept or re-enabled.
        /// </summary>
        public void ResetWatchBars()
        {
            WatchBarsList.ClearSafe();

            WatchBarsList.AddSafe(new WatchBarSelfHP(Account) { Readonly = true });
            WatchBarsList.AddSafe(new WatchBarSelfMP(Account) { Readonly = true });
            WatchBarsList.AddSafe(new WatchBarSelfCP(Account) { Readonly = true });
            WatchBarsList.AddSafe(new WatchBarSelfExp(Account) { Readonly = true });
            WatchBarsList.AddSafe(new WatchBarSelfLoad(Account) { Readonly = true });
            WatchBarsList.AddSafe(new WatchBarInventoryItem(context) { ItemId = 57, Readonly = false });
            WatchBarsList.AddSafe(new WatchBarShots(Account) { Readonly = true });

            RefreshToolbarWidgets();
            RaisePropertyChanged(nameof(WatchBarsList));
        }

        public void RefreshToolbarWidgets()
        {
            vsToolbarWidget?.View?.Refresh();
        }

        /// <summary>
        /// A new Option starts with the Others type.
        /// </summary>
        private AdvCombatTypes _cbAdvCombatTypesSelectedItem = AdvCombatTypes.Others;

        [XmlIgnore]
        public AdvCombatTypes CbAdvCombatTypesSelectedItem
        {
            get
            {
                return _cbAdvCombatTypesSelectedItem;
            }
            set
            {
                if (_cbAdvCombatTypesSelectedItem == value)
                {
                    return;
                }

                // AdvCombatValue is reset to 1000 only on a real change to AuraEffect; switching
                // away leaves the value as it was.
                if (value == AdvCombatTypes.AuraEffect)
                {
                    AdvCombatValue = 1000;
                }

                // AdvCombatValue is updated before the type is stored, so a listener on
                // CbAdvCombatTypesSelectedItem already sees the new value.
                SetField(ref _cbAdvCombatTypesSelectedItem, value, nameof(CbAdvCombatTypesSelectedItem));
            }
        }

        private string _advCombatPattern = string.Empty;
        [XmlIgnore]
        public string AdvCombatPattern
        {
            get
            {
                return _advCombatPattern;
            }
            set
            {
                // Null is stored as an empty string, so the getter never returns null.
                SetField(ref _advCombatPattern, value ?? string.Empty, nameof(AdvCombatPattern));
            }
        }

        [XmlIgnore]
        public L2Skill AdvCombatEffectSkill
        {
            get
            {
                // Looks the skill up from AdvCombatValue on every read; nothing is cached, so a
                // change to AdvCombatValue shows up at once.
                return context.SkillsList.GetItemByID(AdvCombatValue);
            }
            set
            {
                // A null value leaves AdvCombatValue untouched, so clearing the picker does not
                // clear the stored id.
                if (value != null)
                {
                    AdvCombatValue = value.Id;
                }
            }
        }

        string _tbMobSearch = string.Empty;
        [XmlIgnore]
        public string TbMobSearch
        {
            get
            {
                return _tbMobSearch;
            }
            set
            {
                // The filter is rebuilt only when SetField reports a change.
                if (SetField(ref _tbMobSearch, value, nameof(TbMobSearch)))
                {
                    // Null, empty or whitespace text removes the filter and shows every mob.
                    if (string.IsNullOrWhiteSpace(TbMobSearch))
                    {
                        IcvMobSettings.Filter = null;
                    }
                    else
                    {
                        // Case-insensitive substring match: typing 'orc' keeps a mob named 'Dark
                        // Orc'. The lambda reads TbMobSearch on each evaluation rather than
                        // capturing the text once.
                        IcvMobSettings.Filter = x => x is L2MobSettings mob && mob.Name.ToLower().Contains(TbMobSearch.ToLower());
                    }
                }
            }
        }

        ICollectionView _icvMobSettings;
        [XmlIgnore]
        public ICollectionView IcvMobSettings
        {
            get
            {
                return _icvMobSettings;
            }
            set
            {
                SetField(ref _icvMobSettings, value, nameof(IcvMobSettings));
            }
        }

        private bool _isShotsEnabled;
        [XmlIgnore]
        public bool IsShotsEnabled
        {
            get { return _isShotsEnabled; }
            set { SetField(ref _isShotsEnabled, value, nameof(IsShotsEnabled)); }
        }

        /// <summary>
        /// Gives OptionModel access to the script list through IScriptsCollection.
        /// </summary>
        protected override IScriptsCollection HostScripts => ScriptsList;

        protected override void ApplyScripts(OptionModel source)
        {
            // The source must be an Option; any other OptionModel makes this cast throw.
            var src = (Option)source;
            var ctx = Account;
            // Cleared even when the source has no scripts, and in that case no change notification
            // follows.
            ScriptsList.ClearSafe();
            if (src.ScriptsList != null && src.ScriptsList.Count > 0)
            {
                foreach (var s in src.ScriptsList)
                {
                    // Loaded scripts are taken over as they are, not copied, and are rebound to
                    // this account first.
                    s.context = ctx;
                    var saved = s.IsEnabled;
                    // The saved IsEnabled is held, the script is disabled while AddSafe adds it,
                    // and then its flag is restored, so the enabled state is applied only once the
                    // script is in ScriptsList with the new context.
                    s.RestoreEnabledState(false);
                    ScriptsList.AddSafe(s);
                    s.RestoreEnabledState(saved);
                }
                RaisePropertyChanged(nameof(ScriptsList));
            }
        }

        protected override void ApplyWatchBars(OptionModel source)
        {
            var src = (Option)source;
            var ctx = Account;
            WatchBarsList.ClearSafe();
            if (src.WatchBarsList != null && src.WatchBarsList.Count > 0)
            {
                foreach (var w in src.WatchBarsList)
                {
                    // Each loaded bar is reused, given this account as Context and initialised
                    // before it joins the list; as with scripts, an empty source leaves the list
                    // cleared without notification.
                    w.Context = ctx;
                    w.Init();
                    WatchBarsList.AddSafe(w);
                }
                RaisePropertyChanged(nameof(WatchBarsList));
            }
        }

        /// <summary>
        /// Reselects a saved auto-summon entry by Id in the flattened default view of
        /// AutoSummonList. Example: a saved skill whose Id is no longer offered becomes a new
        /// L2Skill carrying only Id and Name, which is added directly to the composite and
        /// selected, so the saved choice stays visible.
        /// </summary>
        protected override void RestoreAutoSummonSelection(L2Entity saved)
        {
            L2Entity existing = null;
            // The typed foreach casts each element of the view to L2Entity.
            foreach (L2Entity item in CollectionViewSource.GetDefaultView(AutoSummonList))
            {
                if (item.Id == saved.Id)
                {
                    existing = item;
                    break;
                }
            }

            if (existing != null)
            {
                CbAutoSummonSelectedItem = existing;
            }
            else if (saved is L2Skill)
            {
                var synthetic = new L2Skill { Id = saved.Id, Name = saved.Name };
                AutoSummonList.Add(synthetic);
                CbAutoSummonSelectedItem = synthetic;
            }
            else
            {
                var synthetic = new L2Item { Id = saved.Id, Name = saved.Name };
                AutoSummonList.Add(synthetic);
                CbAutoSummonSelectedItem = synthetic;
            }
        }

        /// <summary>
        /// A replaced MobSettingsList has its own default view, so the old view and its filter are
        /// dropped.
        /// </summary>
        protected override void OnMobSettingsReplaced()
        {
            IcvMobSettings = CollectionViewSource.GetDefaultView(MobSettingsList);
        }

        protected override void OnConfigApplied()
        {
            OnMobSettingsReplaced();
            // Clears the search text; if it was not already empty, the TbMobSearch setter sets the
            // new view's filter to null.
            TbMobSearch = string.Empty;
        }

        /// <summary>
        /// Serialize, Validate, Deserialize and TryRepair all delegate to
        /// WpfOptionSerializer&lt;Option&gt;.
        /// </summary>
        protected override string SerializeXml()
        {
            return WpfOptionSerializer<Option>.Serialize(this);
        }

        protected override XmlOptionValidationResult ValidateXml(string xml)
        {
            return WpfOptionSerializer<Option>.Validate(xml);
        }

        protected override OptionModel DeserializeXml(string xml)
        {
            return WpfOptionSerializer<Option>.Deserialize(xml);
        }

        protected override bool TryRepairXml(string xml, out string repairedXml, out XmlOptionValidationResult validation)
        {
            // TryRepair receives a new Option built with no context.
            return WpfOptionSerializer<Option>.TryRepair(xml, new Option(), out repairedXml, out validation);
        }

        /// <summary>
        /// Accepts only L2Skill items whose IsActive is true.
        /// </summary>
        private void OptionsSkillsListFilter(object sender, FilterEventArgs e)
        {
            if (!(e.Item is L2Skill skill))
            {
                e.Accepted = false;
                return;
            }

            if (skill.IsActive)
            {
                e.Accepted = true;
            }
            else
            {
                e.Accepted = false;
            }
        }

        /// <summary>
        /// Keeps AutoSkill entries whose SkillType is Self and rejects any other object.
        /// </summary>
        private void SelfHealListFilter(object sender, FilterEventArgs e)
        {
            if (!(e.Item is AutoSkill autoItem))
            {
                e.Accepted = false;
                return;
            }

            if (autoItem.SkillType == AutoSkillTypes.Self)
            {
                e.Accepted = true;
            }
            else
            {
                e.Accepted = false;
            }
        }

        private void SelfItemHealListFilter(object sender, FilterEventArgs e)
        {
            if (!(e.Item is AutoItem autoItem))
            {
                e.Accepted = false;
                return;
            }

            // Only self-targeted automation belongs here.
            if (autoItem.AutoItemType == AutoItemTypes.Self)
            {
                e.Accepted = true;
            }
            else
            {
                e.Accepted = false;
            }
        }

        /// <summary>
        /// Example: an unequipped item with EnchantLvl 3 is rejected, and so is one with a non-zero
        /// AugmentBonus.
        /// </summary>
        private void CleanupItemsFilter(object sender, FilterEventArgs e)
        {
            // Equipped, enchanted or augmented items stay out of the cleanup pickers.
            e.Accepted = e.Item is L2Item item
                && !item.IsEquiped
                && item.EnchantLvl == 0
                && item.AugmentBonus == 0;
        }

        /// <summary>
        /// Used by vsHealItems; every unequipped L2Item passes, whatever its kind.
        /// </summary>
        private void SelfHealItemsListFilter(object sender, FilterEventArgs e)
        {
            if (!(e.Item is L2Item item))
            {
                e.Accepted = false;
                return;
            }

            // Skip equipped gear.
            e.Accepted = !item.IsEquiped;
        }

        /// <summary>
        /// This filter and the next few share one shape: a non-AutoSkill is rejected, and otherwise
        /// a single SkillType decides.
        /// </summary>
        private void SelfBuffListFilter(object sender, FilterEventArgs e)
        {
            if (e.Item is AutoSkill auto)
            {
                e.Accepted = auto.SkillType == AutoSkillTypes.SelfBuff;
            }
            else
            {
                e.Accepted = false;
            }
        }

        private void PartyHealListFilter(object sender, FilterEventArgs e)
        {
            if (e.Item is AutoSkill auto)
            {
                e.Accepted = auto.SkillType == AutoSkillTypes.PartyMemberHeal;
            }
            else
            {
                e.Accepted = false;
            }
        }

        private void PartyBuffListFilter(object sender, FilterEventArgs e)
        {
            if (e.Item is AutoSkill auto)
            {
                e.Accepted = auto.SkillType == AutoSkillTypes.PartyBuff;
            }
            else
            {
                e.Accepted = false;
            }
        }

        private void MassHealListFilter(object sender, FilterEventArgs e)
        {
            if (e.Item is AutoSkill auto)
            {
                e.Accepted = auto.SkillType == AutoSkillTypes.PartyMassHeal;
            }
            else
            {
                e.Accepted = false;
            }
        }

        private void PetBuffListFilter(object sender, FilterEventArgs e)
        {
            if (e.Item is AutoSkill auto)
            {
                e.Accepted = auto.SkillType == AutoSkillTypes.PetBuff;
            }
            else
            {
                e.Accepted = false;
            }
        }

        /// <summary>
        /// Requires the CombatSkillSimple type and isAdvanced false; the advanced filter requires
        /// CombatSkillAdv and isAdvanced true, so an object that fails either test appears in
        /// neither list.
        /// </summary>
        private void CombatSkillSimpleListFilter(object sender, FilterEventArgs e)
        {
            if (e.Item is CombatSkillSimple combatSkill)
            {
                e.Accepted = !combatSkill.isAdvanced;
            }
            else
            {
                e.Accepted = false;
            }
        }

        private void CombatSkillAdvListFilter(object sender, FilterEventArgs e)
        {
            if (e.Item is CombatSkillAdv combatSkill)
            {
                e.Accepted = combatSkill.isAdvanced;
            }
            else
            {
                e.Accepted = false;
            }
        }

        /// <summary>
        /// Enumerating AutoSummonList itself yields its direct entries, meaning the two
        /// CollectionContainers and any synthetic entries from RestoreAutoSummonSelection, so only
        /// those synthetic skills can match here. Example: after a synthetic skill with Id N is
        /// restored, a real skill with Id N is rejected when this filter runs.
        /// </summary>
        private void SummonSkillsFilter(object sender, FilterEventArgs e)
        {
            L2Skill item = e.Item as L2Skill;
            if (item != null)
            {
                foreach (object obj in AutoSummonList)
                {
                    L2Skill x = obj as L2Skill;
                    if (x != null && item.Id == x.Id)
                    {
                        e.Accepted = false;
                        return;
                    }
                }

                // A skill that passes the duplicate check is accepted only when its Id is a
                // defined value of SummonSkills.
                e.Accepted =  Enum.IsDefined(typeof(SummonSkills), item.Id);
            }
            else
            {
                e.Accepted = false;
            }
        }

        /// <summary>
        /// Mirrors SummonSkillsFilter for inventory items, checking synthetic L2Item entries and
        /// the SummonItems enum.
        /// </summary>
        private void SummonItemsFilter(object sender, FilterEventArgs e)
        {
            L2Item item = e.Item as L2Item;
            if (item != null)
            {
                foreach (object obj in AutoSummonList)
                {
                    L2Item x = obj as L2Item;
                    if (x != null && item.Id == x.Id)
                    {
                        e.Accepted = false;
                        return;
                    }
                }

                e.Accepted = Enum.IsDefined(typeof(SummonItems), item.Id);
            }
            else
            {
                e.Accepted = false;
            }
        }

        /// <summary>
        /// Starts the enabled scripts one at a time in list order by calling Start on each.
        /// </summary>
        public override void StartEnabledScripts()
        {
            foreach (Script item in ScriptsList.Where(script => script.IsEnabled))
            {
                item.Start();
            }
        }

        public override System.Threading.Tasks.Task StartEnabledScriptsAsync()
        {
            // ToArray calls StartAsync on every enabled script before WhenAll waits; the returned
            // task completes when all of them do and faults if any of them faults.
            return System.Threading.Tasks.Task.WhenAll(ScriptsList
                .Where(script => script.IsEnabled)
                .Select(script => script.StartAsync())
                .ToArray());
        }

        #region File saving

        private static readonly XmlSerializer ZoneSerializer = new XmlSerializer(typeof(WorldCombatZone), new XmlRootAttribute("CustomCombatZone"));

        /// <summary>
        /// Replaces the &lt;CustomCombatZone&gt; node (adding it when missing) and flips
        /// CombatZoneType to Custom. Returns false on parse or write error.
        /// </summary>
        internal bool TrySaveEditedCombatZone(WorldCombatZone zone, string filePath)
        {
            // Validation runs before the try block, so anything it throws reaches the caller
            // instead of being logged.
            CombatPolygonJson.Validate(zone);

            // Gets the current saved XML and a snapshot path from OptionModel; a failure here ends
            // the save with false.
            if (!TryCreateSaveSnapshot(filePath, out var snapshotPath, out var xml))
            {
                return false;
            }

            try
            {
                var doc = XDocument.Parse(xml);

                XElement newZoneElement;
                // The root name CustomCombatZone lets the serialized zone drop straight into the
                // profile and be found again under the same name.
                using (var sw = new System.IO.StringWriter())
                {
                    ZoneSerializer.Serialize(sw, zone);
                    newZoneElement = XElement.Parse(sw.ToString());
                }

                // Only the first CustomCombatZone under the root is replaced; when none exists,
                // the new element is appended as the last child.
                var existing = doc.Root.Element("CustomCombatZone");
                if (existing != null)
                {
                    existing.ReplaceWith(newZoneElement);
                }
                else
                {
                    doc.Root.Add(newZoneElement);
                }

                // Requires a CombatZoneType element under the root; if it is missing, the
                // resulting exception lands in the catch below and the save returns false.
                doc.Root.Element("CombatZoneType").Value = CombatZoneTypes.Custom.ToString();

                xml = doc.ToString();
            }
            catch (Exception ex)
            {
                // Any parse, serialize or edit error is logged with its stack trace, and nothing
                // is written.
                Logger.Error(ex.Message + "\n" + ex.StackTrace);
                return false;
            }

            // The edited XML is written to the snapshot path, and only a successful write leads to
            // CompleteSaveSnapshot.
            if (!TryWriteSaveSnapshot(snapshotPath, xml))
            {
                return false;
            }

            CompleteSaveSnapshot(snapshotPath);

            return true;
        }

        #endregion

        /// <summary>
        /// Display pair for a dispel preview: a label and an icon name, which may be null.
        /// </summary>
        public class DispelSkillInfo
        {
            public string Name { get; set; }
            public string IconName { get; set; }
        }

        private List<DispelSkillInfo> _dispelSkillPreviews;
        [XmlIgnore]
        public List<DispelSkillInfo> DispelSkillPreviews
        {
            // Built on first read and cached; later reads return the same list, so skill data
            // loaded after that first read is not reflected.
            get
            {
                if (_dispelSkillPreviews == null)
                {
                    _dispelSkillPreviews = BuildDispelSkillPreviews();
                }
                return _dispelSkillPreviews;
            }
        }

        // Resolve each effect's icon via a well-known skill id
        // (Poison Recovery / Cure Poison / Bandage / etc), trying several levels in turn.
        private static List<DispelSkillInfo> BuildDispelSkillPreviews()
        {
            // wellKnownIds and names are parallel arrays in which entry i of one labels entry i of
            // the other, so both must keep the same length and order.
            int[] wellKnownIds = { 21, 1012, 34, 44, 61, 1018, 1020, 461, 1475, 1409, 1300 };
            string[] names = {
                "Poison Recovery", "Cure Poison", "Bandage", "Remedy", "Cure Bleeding",
                "Purify", "Vitalize", "Break Duress", "Erase Mark", "Cleanse", "Servitor Cure"
            };

            // Levels are tried in this order, and the first one that returns usable data wins.
            int[] levelsToTry = { 1, 3, 7, 9, 10 };

            var result = new List<DispelSkillInfo>(wellKnownIds.Length);
            for (int i = 0; i < wellKnownIds.Length; i++)
            {
                int id = wellKnownIds[i];
                string iconName = null;
                foreach (int level in levelsToTry)
                {
                    // If GetSkillInfo is not set, the null-conditional call yields null and the
                    // icon stays null.
                    var info = EntityDataProvider.GetSkillInfo?.Invoke(
                        Data.CustomDataSchema.MakeSkillKey(id, level));
                    // Example: an id with no data at level 1 but six or more fields at level 3
                    // takes its icon from field 5 of the level 3 entry.
                    if (info != null && info.Length > 5)
                    {
                        iconName = info[5];
                        break;
                    }
                }
                // An entry is added for every id, even when no icon was found.
                result.Add(new DispelSkillInfo { Name = names[i], IconName = iconName });
            }
            return result;
        }
    }
}
