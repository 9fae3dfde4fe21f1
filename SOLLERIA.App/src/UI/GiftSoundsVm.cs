/*
 * Backs an editor for per-project gift sound rules: a form of backing fields that is filled from
 * the selected rule or reset for a new rule, and a Rules collection mirrored from the last loaded
 * settings. Saving validates the form, builds a rule, checks the 64-rule limit and duplicates, and
 * writes the whole list through Persist. A successful write reloads the settings, rebuilds Rules
 * and selects the rule again, so the view reflects what was stored. _project records which project
 * the form belongs to, so late callbacks can be dropped.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using SOLLERIA.App.Services;

namespace SOLLERIA.App.UI;

public sealed partial class GiftSoundsVm : ObservableObject, IDisposable
{
    private readonly StudioRuntime _runtime;
    private readonly Action<string,bool> _status;
    private readonly CancellationTokenSource _lifetime = new();
    private GiftSoundSettings _saved = new();
    private GiftSoundRule? _selected;
    private string _project = "";
    private string _kind = "gift", _coins = "1", _giftId = "", _giftName = "", _file = "", _sound = "";
    private double _volume = .8;
    private int _start, _end;
    private bool _repeat = true, _busy, _disposed;
    public ObservableCollection<GiftSoundRule> Rules { get; } = new();
    public MediaCatalog Media => _runtime.Media;
    public IReadOnlyList<LocalizedOption> MatchOptions { get; } = new[]{new LocalizedOption("gift","sound_specific"),new LocalizedOption("coins","sound_price"),new LocalizedOption("all","sound_all")};
    public bool HasRules => Rules.Count > 0;
    public ICommand SelectGift { get; }
    public ICommand Local { get; }
    public ICommand Online { get; }
    public ICommand NewRule { get; }
    public ICommand Save { get; }
    public ICommand Remove { get; }

    public GiftSoundsVm(StudioRuntime runtime, GiftPickerVm picker, Action<string,bool> status)
    {
        _runtime=runtime;_status=status;
        // The project is captured before the picker opens, and a result arriving after a project
        // switch is ignored; a blank name falls back to the id.
        SelectGift=new RelayCommand(_=>{var project=_project;picker.Open(_giftId,(id,name)=>{if(project!=_project)return;_giftId=id;Set(ref _giftName,string.IsNullOrWhiteSpace(name)?id:name,nameof(GiftName));},false,false);});
        Local=new RelayCommand(async _=>await PickAsync(false),_=>!_busy);
        Online=new RelayCommand(async _=>await PickAsync(true),_=>!_busy);
        NewRule=new RelayCommand(_=>Select(null));
        Save=new RelayCommand(_=>SaveRule(),_=>!_busy);
        Remove=new RelayCommand(_=>RemoveRule(),_=>Selected!=null);
        Reload();
    }

    /// <summary>
    /// The project id is read before loading, so later saves target the project whose rules are
    /// shown.
    /// </summary>
    public void Reload(){ _project=_runtime.ActiveProjectId;_saved=_runtime.LoadGiftSounds();UpdateRows();Select(null);Raise(nameof(Enabled)); }
    private void UpdateRows(){Rules.Clear();foreach(var row in _saved.Rules)Rules.Add(row);Raise(nameof(HasRules));}
    /// <summary>
    /// Enabled is raised even when Persist fails, so a bound toggle falls back to the stored value.
    /// </summary>
    public bool Enabled{get=>_saved.Enabled;set{if(value!=_saved.Enabled)Persist(new GiftSoundSettings{Enabled=value,Rules=_saved.Rules});Raise(nameof(Enabled));}}
    /// <summary>
    /// Values other than the three match kinds are rejected, and IsGift and IsPrice are raised only
    /// on a real change.
    /// </summary>
    public string Kind{get=>_kind;set{if((value=="gift"||value=="coins"||value=="all")&&Set(ref _kind,value,nameof(Kind))){Raise(nameof(IsGift));Raise(nameof(IsPrice));}}}
    public bool IsGift=>Kind=="gift";
    public bool IsPrice=>Kind=="coins";
    public string Coins{get=>_coins;set=>Set(ref _coins,value,nameof(Coins));}
    public string GiftName=>_giftName;
    public string File => _file;
    public bool HasFile => _file.Length > 0;
    public string SoundName => _sound;
    public double Volume{get=>_volume;set=>Set(ref _volume,value,nameof(Volume));}
    public int StartMs{get=>_start;set=>Set(ref _start,value,nameof(StartMs));}
    public int EndMs{get=>_end;set=>Set(ref _end,value,nameof(EndMs));}
    public bool Repeat{get=>_repeat;set=>Set(ref _repeat,value,nameof(Repeat));}
    public string SaveLabel => Localization.T(Selected==null?"sound_add_rule":"sound_save_rule");
    public GiftSoundRule? Selected
    {
        get=>_selected;
        // Only null or a rule in Rules is accepted, so stale rows cannot become the selection.
        set{if(value!=_selected&&(value==null||Rules.Contains(value)))Select(value);}
    }
    private void Select(GiftSoundRule? rule)
    {
        // Backing fields are written directly and raised together by RaiseAll, avoiding one
        // notification per property.
        _selected=rule;_kind=rule?.Kind??"gift";
        _coins=Math.Max(rule?.Coins??1,1).ToString();
        _giftId=rule?.GiftId??"";_giftName=rule!=null&&rule.Kind=="gift"?rule.Label:"";
        _file=rule?.Media??"";_sound=rule?.Sound??"";
        // Rules store volume as 0 to 100, while the form uses a fraction: 80 becomes 0.8.
        _volume=(rule?.Volume??80)/100d;_start=rule?.StartMs??0;_end=rule?.EndMs??0;_repeat=rule?.Repeat??true;
        RaiseAll();CommandManager.InvalidateRequerySuggested();
    }
    private void SaveRule()
    {
        var coins=0;
        // A file is always required, a gift rule needs an id, and a price rule needs a whole
        // number from 1 to 1,000,000; coins stays 0 for other kinds.
        if(!HasFile||(IsGift&&_giftId.Length==0)||(IsPrice&&(!int.TryParse(Coins,out coins)||coins<1||coins>1000000))){_status(Localization.T("sound_rule_invalid"),true);return;}
        var label=IsGift?_giftName:IsPrice?Localization.F("sound_price_item",coins):Localization.T("sound_all");
        var row=new GiftSoundRule(Kind,IsGift?_giftId:"",label,coins,File,SoundName,(int)Math.Round(Volume*100),Repeat,StartMs,EndMs);
        // The rule being edited is left out, so it does not count against itself in the limit or
        // duplicate checks.
        var rows=_saved.Rules.Where(rule=>rule!=Selected).ToList();
        // With 64 rules, a new rule is refused, while editing one leaves 63 and passes.
        if(rows.Count>=GiftSoundSettings.MaxRules){_status(Localization.T("sound_rule_limit"),true);return;}
        // Gift rules also clash when either id matches the other as a variant, checked in both
        // directions.
        if(rows.Any(rule=>rule.Key==row.Key||(rule.Kind=="gift"&&row.Kind=="gift"&&(_runtime.MatchesSoundGiftVariant(rule.GiftId,row.GiftId,row.Coins)||_runtime.MatchesSoundGiftVariant(row.GiftId,rule.GiftId,rule.Coins))))){_status(Localization.T("sound_rule_duplicate"),true);return;}
        // An edited rule keeps its slot: editing index 2 of 5 inserts into the remaining 4 at
        // index 2; a new rule goes last.
        var slot=Selected==null?rows.Count:_saved.Rules.IndexOf(Selected);rows.Insert(Math.Clamp(slot,0,rows.Count),row);
        if(!Persist(new GiftSoundSettings{Enabled=Enabled,Rules=rows}))return;
        // The saved rule is found again by Key in the reloaded list rather than by reference.
        UpdateRows();Select(_saved.Rules.FirstOrDefault(rule=>rule.Key==row.Key));_status(Localization.T("sound_saved"),false);
    }
    private void RemoveRule()
    {
        var rule=Selected;
        if(rule==null||!StudioDialog.Confirm(Localization.T("sound_remove"),rule.Label,Localization.T("common_remove"),DialogTone.Danger))return;
        if(!Persist(new GiftSoundSettings{Enabled=Enabled,Rules=_saved.Rules.Where(row=>row!=rule).ToList()}))return;
        UpdateRows();Select(null);
    }
    private bool Persist(GiftSoundSettings settings)
    {
        // A false result returns without a status message; only I/O, access and cryptographic
        // errors are reported here, and others propagate.
        try{if(!_runtime.SaveGiftSounds(_project,settings))return false;_saved=_runtime.LoadGiftSounds();return true;}
        catch(Exception error) when(error is IOException or UnauthorizedAccessException or CryptographicException){_status(Localization.T("status_save_failed"),true);return false;}
    }
    internal void RefreshLocalized() => Raise(nameof(SaveLabel));
    public void Dispose(){_disposed=true;_lifetime.Cancel();_lifetime.Dispose();}
}
