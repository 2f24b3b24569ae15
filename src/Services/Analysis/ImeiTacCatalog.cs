/*
 * Builds one shared lookup from TAC strings to ImeiDeviceInfo records. The lookup is created on
 * the first read of Catalog and reused for the rest of the process. LoadCatalog starts with an
 * empty case-insensitive dictionary, hands it to TryLoadFromGzipFile to fill from a compressed
 * pipe-separated text file, and then runs a fixed series of Add calls whose values all come from
 * StringTable. Both stages write through the dictionary indexer, so a later write for the same key
 * replaces an earlier one. Any failure while reading the file is logged and swallowed, and the
 * list entries still load; file rows take their network and GPRS fields from their category, while
 * list entries set them per call.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using Serilog;
using App.Strings;
using GartaTro.UI.Models.Analysis;

namespace GartaTro.UI.Services.Analysis;

/// <summary>
/// IMEI-TAC katalogunu çalışma zamanında bir kez yükler: önce varsa sıkıştırılmış katalog dosyası,
/// ardından derleme zamanı TAC listesi (aynı TAC için dosyadaki kaydın üzerine yazar).
/// </summary>
public static class ImeiTacCatalog
{
    /// <summary>
    /// Lazy built with the default constructor uses ExecutionAndPublication mode. If several
    /// threads read Catalog for the first time at once, LoadCatalog still runs exactly once and all
    /// of them get the same dictionary. If LoadCatalog itself threw, the Lazy would cache that
    /// exception and rethrow it on every later read. Exceptions from the file stage never reach it,
    /// because TryLoadFromGzipFile catches every Exception.
    /// </summary>
    private static readonly Lazy<Dictionary<string, ImeiDeviceInfo>> _catalog = new(() => LoadCatalog());

    /// <summary>
    /// Returns the same mutable Dictionary instance on every access, not a copy, so an entry one
    /// caller adds or removes is seen by every other caller. The first access pays the whole load
    /// cost, including decompressing and parsing the full file.
    /// </summary>
    public static Dictionary<string, ImeiDeviceInfo> Catalog => _catalog.Value;

    /// <summary>
    /// The order of the two steps matters: file rows first, then the compiled list. Reversing them
    /// would let file rows overwrite list entries that share a TAC. The local function Add at the
    /// bottom captures map, so every list call writes into the same dictionary the file loader
    /// already filled.
    /// </summary>
    private static Dictionary<string, ImeiDeviceInfo> LoadCatalog()
    {
        // 260000 is only the initial capacity, and the dictionary still grows past it if needed.
        // Pre-sizing avoids the repeated resize-and-rehash passes a default-sized dictionary would
        // go through while the file rows are added. OrdinalIgnoreCase compares keys without
        // culture rules and ignores letter case. It applies to file keys, list keys and every
        // lookup callers make through Catalog.
        var map = new Dictionary<string, ImeiDeviceInfo>(260000, StringComparer.OrdinalIgnoreCase);

        // Dosya tabanlı GZIP sözlüğünü hafızaya al
        TryLoadFromGzipFile(map);

        // Derleme zamanı TAC listesi
        Add(StringTable.lta(), StringTable.ltb(), StringTable.ltc(), DeviceCategory.SmartPhone, StringTable.ltd());
        // Every Add call passes, in order, the TAC, manufacturer, model, category and networks
        // value. Manufacturer arguments repeat over runs of consecutive calls, as StringTable.ltb
        // does here and on the line above. If two calls here produced the same trimmed TAC, the
        // later call's record is the one kept.
        Add(StringTable.lte(), StringTable.ltb(), StringTable.ltf(), DeviceCategory.SmartPhone, StringTable.ltd());
        // First entry that passes requiresGprs: false, which stores HasGprsDataCapability as
        // false. Calls that omit the argument store true.
        Add(StringTable.ltg(), StringTable.lth(), StringTable.lti(), DeviceCategory.FeaturePhone, StringTable.ltj(), requiresGprs: false);
        Add(StringTable.ltk(), StringTable.ltl(), StringTable.ltm(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.ltn(), StringTable.ltl(), StringTable.lto(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.ltp(), StringTable.ltb(), StringTable.ltq(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.ltr(), StringTable.ltb(), StringTable.lts(), DeviceCategory.SmartPhone, StringTable.ltt());
        // The only ModemM2M entry in the list. Its networks argument, ltx, is also passed by some
        // SmartPhone and FeaturePhone entries further down, so here the networks value is not tied
        // to category the way it is for file rows.
        Add(StringTable.ltu(), StringTable.ltv(), StringTable.ltw(), DeviceCategory.ModemM2M, StringTable.ltx());
        Add(StringTable.lty(), StringTable.ltb(), StringTable.ltz(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.lua(), StringTable.ltb(), StringTable.lub(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.luc(), StringTable.ltb(), StringTable.lud(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.lue(), StringTable.ltb(), StringTable.luf(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.lug(), StringTable.ltb(), StringTable.luh(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.lui(), StringTable.ltb(), StringTable.luj(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.luk(), StringTable.ltb(), StringTable.lul(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.lum(), StringTable.ltb(), StringTable.lun(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.luo(), StringTable.ltb(), StringTable.lup(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.luq(), StringTable.ltb(), StringTable.lur(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.lus(), StringTable.ltb(), StringTable.lut(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.luu(), StringTable.ltb(), StringTable.luv(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.luw(), StringTable.ltb(), StringTable.lux(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.luy(), StringTable.ltb(), StringTable.luz(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.lva(), StringTable.ltb(), StringTable.lvb(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.lvc(), StringTable.ltb(), StringTable.lvd(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.lve(), StringTable.ltb(), StringTable.lvf(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.lvg(), StringTable.ltb(), StringTable.lvh(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.lvi(), StringTable.ltb(), StringTable.lvj(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.lvk(), StringTable.ltb(), StringTable.lvl(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.lvm(), StringTable.ltb(), StringTable.lvn(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.lvo(), StringTable.ltb(), StringTable.lvp(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lvq(), StringTable.ltb(), StringTable.lvr(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lvs(), StringTable.ltb(), StringTable.lvt(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lvu(), StringTable.ltb(), StringTable.lvv(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lvw(), StringTable.ltb(), StringTable.lvx(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lvy(), StringTable.ltb(), StringTable.lvz(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lwa(), StringTable.ltb(), StringTable.lwb(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lwc(), StringTable.ltb(), StringTable.lwd(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.lwe(), StringTable.ltb(), StringTable.lwf(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lwg(), StringTable.ltb(), StringTable.lwh(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lwi(), StringTable.ltb(), StringTable.lwj(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lwk(), StringTable.ltb(), StringTable.lwl(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lwm(), StringTable.ltb(), StringTable.lwn(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lwo(), StringTable.ltb(), StringTable.lwp(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lwq(), StringTable.ltb(), StringTable.lwr(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lws(), StringTable.ltb(), StringTable.lwt(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lwu(), StringTable.ltb(), StringTable.lwv(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lww(), StringTable.ltb(), StringTable.lwx(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lwy(), StringTable.ltb(), StringTable.lwz(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lxa(), StringTable.ltb(), StringTable.lxb(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lxc(), StringTable.ltb(), StringTable.lxd(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lxe(), StringTable.ltb(), StringTable.lxf(), DeviceCategory.SmartPhone, StringTable.ltd());
        // This call and the next three are the only Tablet entries in the list. All four use the
        // same manufacturer argument as the SmartPhone run above them.
        Add(StringTable.lxg(), StringTable.ltb(), StringTable.lxh(), DeviceCategory.Tablet, StringTable.ltd());
        Add(StringTable.lxi(), StringTable.ltb(), StringTable.lxj(), DeviceCategory.Tablet, StringTable.ltd());
        Add(StringTable.lxk(), StringTable.ltb(), StringTable.lxl(), DeviceCategory.Tablet, StringTable.ltd());
        Add(StringTable.lxm(), StringTable.ltb(), StringTable.lxn(), DeviceCategory.Tablet, StringTable.ltd());
        // The manufacturer argument changes to ltl from here. Within this run the networks
        // argument switches between ltt and ltd from entry to entry, so it cannot be inferred from
        // the manufacturer.
        Add(StringTable.lxo(), StringTable.ltl(), StringTable.lxp(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.lxq(), StringTable.ltl(), StringTable.lxr(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.lxs(), StringTable.ltl(), StringTable.lxt(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.lxu(), StringTable.ltl(), StringTable.lxv(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.lxw(), StringTable.ltl(), StringTable.lxx(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.lxy(), StringTable.ltl(), StringTable.lxz(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.lya(), StringTable.ltl(), StringTable.lyb(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.lyc(), StringTable.ltl(), StringTable.lyd(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.lye(), StringTable.ltl(), StringTable.lyf(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.lyg(), StringTable.ltl(), StringTable.lyh(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.lyi(), StringTable.ltl(), StringTable.lyj(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.lyk(), StringTable.ltl(), StringTable.lyl(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.lym(), StringTable.ltl(), StringTable.lyn(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.lyo(), StringTable.ltl(), StringTable.lyp(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lyq(), StringTable.ltl(), StringTable.lyr(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lys(), StringTable.ltl(), StringTable.lyt(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.lyu(), StringTable.ltl(), StringTable.lyv(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lyw(), StringTable.ltl(), StringTable.lyx(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lyy(), StringTable.ltl(), StringTable.lyz(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lza(), StringTable.ltl(), StringTable.lzb(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lzc(), StringTable.ltl(), StringTable.lzd(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lze(), StringTable.ltl(), StringTable.lzf(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lzg(), StringTable.ltl(), StringTable.lzh(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lzi(), StringTable.ltl(), StringTable.lzj(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lzk(), StringTable.ltl(), StringTable.lzl(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lzm(), StringTable.ltl(), StringTable.lzn(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.lzo(), StringTable.ltl(), StringTable.lzp(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lzq(), StringTable.ltl(), StringTable.lzr(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lzs(), StringTable.ltl(), StringTable.lzt(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lzu(), StringTable.ltl(), StringTable.lzv(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lzw(), StringTable.ltl(), StringTable.lzx(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.lzy(), StringTable.ltl(), StringTable.lzz(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.maa(), StringTable.ltl(), StringTable.mab(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.mac(), StringTable.ltl(), StringTable.mad(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mae(), StringTable.ltl(), StringTable.maf(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mag(), StringTable.ltl(), StringTable.mah(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mai(), StringTable.ltl(), StringTable.maj(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mak(), StringTable.ltl(), StringTable.mal(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.mam(), StringTable.ltl(), StringTable.man(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.mao(), StringTable.ltl(), StringTable.map(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.maq(), StringTable.ltl(), StringTable.mar(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mas(), StringTable.ltl(), StringTable.mat(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mau(), StringTable.ltl(), StringTable.mav(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.maw(), StringTable.ltl(), StringTable.max(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.may(), StringTable.ltl(), StringTable.maz(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mba(), StringTable.ltl(), StringTable.mbb(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mbc(), StringTable.ltl(), StringTable.mbd(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mbe(), StringTable.ltl(), StringTable.mbf(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mbg(), StringTable.ltl(), StringTable.mbh(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mbi(), StringTable.ltl(), StringTable.mbj(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mbk(), StringTable.ltl(), StringTable.mbl(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mbm(), StringTable.ltl(), StringTable.mbn(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mbo(), StringTable.ltl(), StringTable.mbp(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mbq(), StringTable.ltl(), StringTable.mbr(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mbs(), StringTable.ltl(), StringTable.mbt(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mbu(), StringTable.ltl(), StringTable.mbv(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mbw(), StringTable.ltl(), StringTable.mbx(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mby(), StringTable.ltl(), StringTable.mbz(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mca(), StringTable.ltl(), StringTable.mcb(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mcc(), StringTable.ltl(), StringTable.mcd(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mce(), StringTable.ltl(), StringTable.mcf(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mcg(), StringTable.ltl(), StringTable.mch(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mci(), StringTable.ltl(), StringTable.mcj(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mck(), StringTable.ltl(), StringTable.mcl(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mcm(), StringTable.ltl(), StringTable.mcn(), DeviceCategory.SmartPhone, StringTable.ltd());
        // SmartPhone entry whose networks argument is ltx, the same value the ModemM2M entry near
        // the top uses.
        Add(StringTable.mco(), StringTable.ltl(), StringTable.mcp(), DeviceCategory.SmartPhone, StringTable.ltx());
        // A run of FeaturePhone calls starts here and lasts until the manufacturer changes to mdj;
        // each passes mcs as networks and requiresGprs false. This call and the next pass the same
        // model, mcr, under different TACs, so two keys map to records with equal manufacturer and
        // model.
        Add(StringTable.mcq(), StringTable.ltl(), StringTable.mcr(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        Add(StringTable.mct(), StringTable.ltl(), StringTable.mcr(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        Add(StringTable.mcu(), StringTable.ltl(), StringTable.mcv(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        Add(StringTable.mcw(), StringTable.ltl(), StringTable.mcx(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        Add(StringTable.mcy(), StringTable.ltl(), StringTable.mcz(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        Add(StringTable.mda(), StringTable.ltl(), StringTable.mdb(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        Add(StringTable.mdc(), StringTable.ltl(), StringTable.mdd(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        Add(StringTable.mde(), StringTable.ltl(), StringTable.mdf(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        Add(StringTable.mdg(), StringTable.ltl(), StringTable.mdh(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        // Manufacturer switches to mdj. This run is SmartPhone only, with ltt or ltd as networks
        // per entry.
        Add(StringTable.mdi(), StringTable.mdj(), StringTable.mdk(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.mdl(), StringTable.mdj(), StringTable.mdm(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mdn(), StringTable.mdj(), StringTable.mdo(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.mdp(), StringTable.mdj(), StringTable.mdq(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.mdr(), StringTable.mdj(), StringTable.mds(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mdt(), StringTable.mdj(), StringTable.mdu(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mdv(), StringTable.mdj(), StringTable.mdw(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mdx(), StringTable.mdj(), StringTable.mdy(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mdz(), StringTable.mdj(), StringTable.mea(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.meb(), StringTable.mdj(), StringTable.mec(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.med(), StringTable.mdj(), StringTable.mee(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mef(), StringTable.mdj(), StringTable.meg(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.meh(), StringTable.mdj(), StringTable.mei(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mej(), StringTable.mdj(), StringTable.mek(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mel(), StringTable.mdj(), StringTable.mem(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.men(), StringTable.mdj(), StringTable.meo(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mep(), StringTable.mdj(), StringTable.meq(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mer(), StringTable.mdj(), StringTable.mes(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.met(), StringTable.mdj(), StringTable.meu(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mev(), StringTable.mdj(), StringTable.mew(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mex(), StringTable.mdj(), StringTable.mey(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mez(), StringTable.mdj(), StringTable.mfa(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mfb(), StringTable.mdj(), StringTable.mfc(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mfd(), StringTable.mdj(), StringTable.mfe(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mff(), StringTable.mdj(), StringTable.mfg(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mfh(), StringTable.mdj(), StringTable.mfi(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mfj(), StringTable.mdj(), StringTable.mfk(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mfl(), StringTable.mdj(), StringTable.mfm(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.mfn(), StringTable.mdj(), StringTable.mfo(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.mfp(), StringTable.mdj(), StringTable.mfq(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.mfr(), StringTable.mdj(), StringTable.mfs(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mft(), StringTable.mdj(), StringTable.mfu(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mfv(), StringTable.mdj(), StringTable.mfw(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mfx(), StringTable.mdj(), StringTable.mfy(), DeviceCategory.SmartPhone, StringTable.ltt());
        // Run under manufacturer mga, all FeaturePhone. Every call in it but one passes mcs with
        // requiresGprs false.
        Add(StringTable.mfz(), StringTable.mga(), StringTable.mgb(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        Add(StringTable.mgc(), StringTable.mga(), StringTable.mgd(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        Add(StringTable.mge(), StringTable.mga(), StringTable.mgf(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        Add(StringTable.mgg(), StringTable.mga(), StringTable.mgh(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        Add(StringTable.mgi(), StringTable.mga(), StringTable.mgj(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        Add(StringTable.mgk(), StringTable.mga(), StringTable.mgl(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        Add(StringTable.mgm(), StringTable.mga(), StringTable.mgn(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        Add(StringTable.mgo(), StringTable.mga(), StringTable.mgp(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        Add(StringTable.mgq(), StringTable.mga(), StringTable.mgr(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        Add(StringTable.mgs(), StringTable.mga(), StringTable.mgt(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        Add(StringTable.mgu(), StringTable.mga(), StringTable.mgv(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        // This FeaturePhone entry omits requiresGprs and passes ltx, so it is stored with
        // HasGprsDataCapability true. The file loader never produces that combination, because it
        // sets the flag false for every FeaturePhone row. This entry also replaces any file row
        // for the same TAC, flag included.
        Add(StringTable.mgw(), StringTable.mga(), StringTable.mgx(), DeviceCategory.FeaturePhone, StringTable.ltx());
        Add(StringTable.mgy(), StringTable.mga(), StringTable.mgz(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        Add(StringTable.mha(), StringTable.mga(), StringTable.mhb(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        Add(StringTable.mhc(), StringTable.mga(), StringTable.mhd(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        Add(StringTable.mhe(), StringTable.mga(), StringTable.mhf(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        Add(StringTable.mhg(), StringTable.mga(), StringTable.mhh(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        Add(StringTable.mhi(), StringTable.mga(), StringTable.mhj(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        // Manufacturer mhl run of SmartPhone entries. The last call in this run passes ltx instead
        // of ltd.
        Add(StringTable.mhk(), StringTable.mhl(), StringTable.mhm(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mhn(), StringTable.mhl(), StringTable.mho(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mhp(), StringTable.mhl(), StringTable.mhq(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mhr(), StringTable.mhl(), StringTable.mhs(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mht(), StringTable.mhl(), StringTable.mhu(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mhv(), StringTable.mhl(), StringTable.mhw(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mhx(), StringTable.mhl(), StringTable.mhy(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mhz(), StringTable.mhl(), StringTable.mia(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mib(), StringTable.mhl(), StringTable.mic(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mid(), StringTable.mhl(), StringTable.mie(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mif(), StringTable.mhl(), StringTable.mig(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mih(), StringTable.mhl(), StringTable.mii(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mij(), StringTable.mhl(), StringTable.mik(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mil(), StringTable.mhl(), StringTable.mim(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.min(), StringTable.mhl(), StringTable.mio(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mip(), StringTable.mhl(), StringTable.miq(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mir(), StringTable.mhl(), StringTable.mis(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mit(), StringTable.mhl(), StringTable.miu(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.miv(), StringTable.mhl(), StringTable.miw(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mix(), StringTable.mhl(), StringTable.miy(), DeviceCategory.SmartPhone, StringTable.ltx());
        // Several SmartPhone runs follow, each grouped under one manufacturer argument: mja, mjr,
        // mko, mlh, mmo, mnb, mny, then mop. Each entry passes ltt or ltd as networks.
        Add(StringTable.miz(), StringTable.mja(), StringTable.mjb(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mjc(), StringTable.mja(), StringTable.mjd(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mje(), StringTable.mja(), StringTable.mjf(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mjg(), StringTable.mja(), StringTable.mjh(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mji(), StringTable.mja(), StringTable.mjj(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mjk(), StringTable.mja(), StringTable.mjl(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mjm(), StringTable.mja(), StringTable.mjn(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mjo(), StringTable.mja(), StringTable.mjp(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mjq(), StringTable.mjr(), StringTable.mjs(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mjt(), StringTable.mjr(), StringTable.mju(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mjv(), StringTable.mjr(), StringTable.mjw(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mjx(), StringTable.mjr(), StringTable.mjy(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mjz(), StringTable.mjr(), StringTable.mka(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mkb(), StringTable.mjr(), StringTable.mkc(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mkd(), StringTable.mjr(), StringTable.mke(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mkf(), StringTable.mjr(), StringTable.mkg(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mkh(), StringTable.mjr(), StringTable.mki(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mkj(), StringTable.mjr(), StringTable.mkk(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mkl(), StringTable.mjr(), StringTable.mkm(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mkn(), StringTable.mko(), StringTable.mkp(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mkq(), StringTable.mko(), StringTable.mkr(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mks(), StringTable.mko(), StringTable.mkt(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mku(), StringTable.mko(), StringTable.mkv(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mkw(), StringTable.mko(), StringTable.mkx(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mky(), StringTable.mko(), StringTable.mkz(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mla(), StringTable.mko(), StringTable.mlb(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mlc(), StringTable.mko(), StringTable.mld(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mle(), StringTable.mko(), StringTable.mlf(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mlg(), StringTable.mlh(), StringTable.mli(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.mlj(), StringTable.mlh(), StringTable.mlk(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mll(), StringTable.mlh(), StringTable.mlm(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mln(), StringTable.mlh(), StringTable.mlo(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mlp(), StringTable.mlh(), StringTable.mlq(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mlr(), StringTable.mlh(), StringTable.mls(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mlt(), StringTable.mlh(), StringTable.mlu(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mlv(), StringTable.mlh(), StringTable.mlw(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mlx(), StringTable.mlh(), StringTable.mly(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mlz(), StringTable.mlh(), StringTable.mma(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mmb(), StringTable.mlh(), StringTable.mmc(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mmd(), StringTable.mlh(), StringTable.mme(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mmf(), StringTable.mlh(), StringTable.mmg(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mmh(), StringTable.mlh(), StringTable.mmi(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mmj(), StringTable.mlh(), StringTable.mmk(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mml(), StringTable.mlh(), StringTable.mmm(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mmn(), StringTable.mmo(), StringTable.mmp(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.mmq(), StringTable.mmo(), StringTable.mmr(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.mms(), StringTable.mmo(), StringTable.mmt(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.mmu(), StringTable.mmo(), StringTable.mmv(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mmw(), StringTable.mmo(), StringTable.mmx(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.mmy(), StringTable.mmo(), StringTable.mmz(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mna(), StringTable.mnb(), StringTable.mnc(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mnd(), StringTable.mnb(), StringTable.mne(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mnf(), StringTable.mnb(), StringTable.mng(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mnh(), StringTable.mnb(), StringTable.mni(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mnj(), StringTable.mnb(), StringTable.mnk(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mnl(), StringTable.mnb(), StringTable.mnm(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mnn(), StringTable.mnb(), StringTable.mno(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mnp(), StringTable.mnb(), StringTable.mnq(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mnr(), StringTable.mnb(), StringTable.mns(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mnt(), StringTable.mnb(), StringTable.mnu(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mnv(), StringTable.mnb(), StringTable.mnw(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mnx(), StringTable.mny(), StringTable.mnz(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.moa(), StringTable.mny(), StringTable.mob(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.moc(), StringTable.mny(), StringTable.mod(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.moe(), StringTable.mny(), StringTable.mof(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mog(), StringTable.mny(), StringTable.moh(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.moi(), StringTable.mny(), StringTable.moj(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mok(), StringTable.mny(), StringTable.mol(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mom(), StringTable.mny(), StringTable.mon(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.moo(), StringTable.mop(), StringTable.moq(), DeviceCategory.SmartPhone, StringTable.ltt());
        Add(StringTable.mor(), StringTable.mop(), StringTable.mos(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mot(), StringTable.mop(), StringTable.mou(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mov(), StringTable.mop(), StringTable.mow(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.mox(), StringTable.mop(), StringTable.moy(), DeviceCategory.SmartPhone, StringTable.ltd());
        Add(StringTable.moz(), StringTable.mop(), StringTable.mpa(), DeviceCategory.SmartPhone, StringTable.ltd());
        // Passes the same manufacturer and model arguments (lth, lti) as the FeaturePhone entry
        // near the top of the list, but under another TAC. It uses mcs rather than ltj as
        // networks, so the two keys give records that differ only in Tac and NetworkGenerations.
        Add(StringTable.mpb(), StringTable.lth(), StringTable.lti(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        Add(StringTable.mpc(), StringTable.lth(), StringTable.mpd(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        // The closing run is FeaturePhone only, with mcs and requiresGprs false throughout. The
        // manufacturer argument changes every one or two entries here.
        Add(StringTable.mpe(), StringTable.mpf(), StringTable.mpg(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        Add(StringTable.mph(), StringTable.mpf(), StringTable.mpi(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        Add(StringTable.mpj(), StringTable.mpk(), StringTable.mpl(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        Add(StringTable.mpm(), StringTable.mpn(), StringTable.mpo(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        Add(StringTable.mpp(), StringTable.mpq(), StringTable.mpr(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        Add(StringTable.mps(), StringTable.mpt(), StringTable.mpu(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        Add(StringTable.mpv(), StringTable.mpw(), StringTable.mpx(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        Add(StringTable.mpy(), StringTable.mpz(), StringTable.mqa(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        Add(StringTable.mqb(), StringTable.mpz(), StringTable.mqc(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        Add(StringTable.mqd(), StringTable.mqe(), StringTable.mqf(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);
        // Last list write. After it, the dictionary holds the union of file keys and list keys,
        // with the list's values for any key the comparer finds in both.
        Add(StringTable.mqg(), StringTable.mqh(), StringTable.mqi(), DeviceCategory.FeaturePhone, StringTable.mcs(), requiresGprs: false);

        // The returned dictionary becomes the Lazy value; nothing later in this class writes to
        // it.
        return map;

        // Declared after the return statement but callable above it, because a C# local function
        // is in scope throughout its enclosing method. It captures map, so it exists only for this
        // load. requiresGprs defaults to true, so a call must pass false explicitly to store
        // HasGprsDataCapability as false.
        void Add(string tac, string manufacturer, string model, DeviceCategory category,
            string networks = "4G/LTE", bool requiresGprs = true)
        {
            // Null, empty or whitespace-only TACs are dropped silently, with no log. Without this
            // check, Trim on a null TAC would throw outside any try, failing LoadCatalog and so
            // the Lazy value.
            if (string.IsNullOrWhiteSpace(tac)) return;
            // Trimming lets a TAC written with stray spaces map to the same key as one without
            // them. Example: " 123 " is keyed and stored as "123". The trimmed form also goes into
            // Tac, so the key and the record's Tac always agree.
            var key = tac.Trim();
            // Indexer assignment rather than Dictionary.Add, so an existing entry for this key is
            // replaced instead of throwing ArgumentException. That entry may come from the file or
            // from an earlier call. A file key stored with surrounding spaces is a different key
            // from the trimmed one here and stays in place.
            map[key] = new ImeiDeviceInfo
            {
                Tac = key,
                Manufacturer = manufacturer,
                ModelName = model,
                Category = category,
                NetworkGenerations = networks,
                HasGprsDataCapability = requiresGprs
            };
        }
    }

    #region Dynamic GZIP Dictionary Lookup

    /// <summary>
    /// Fills the caller's dictionary in place and returns nothing; success or failure shows only in
    /// the log and in map.Count. Path resolution, opening, decompression and parsing all run inside
    /// one try, so no exception from this method reaches LoadCatalog.
    /// </summary>
    private static void TryLoadFromGzipFile(Dictionary<string, ImeiDeviceInfo> map)
    {
        try
        {
            // BaseDirectory is the directory the application was loaded from, which need not be
            // the current working directory. The file is therefore located the same way wherever
            // the process was started.
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // First candidate: three StringTable segments joined under the base directory.
            var txtPath = Path.Combine(baseDir, StringTable.mqj(), StringTable.mqk(), StringTable.mql());

            if (!File.Exists(txtPath))
            {
                // Second candidate, tried only when the first is missing: the same three segments
                // placed under three repetitions of StringTable.lea() relative to the base
                // directory.
                var devPath = Path.Combine(baseDir, StringTable.lea(), StringTable.lea(), StringTable.lea(), StringTable.mqj(), StringTable.mqk(), StringTable.mql());
                if (File.Exists(devPath))
                {
                    // GetFullPath turns the combined path into an absolute, normalised path before
                    // it is used. If devPath is also missing, txtPath keeps the first candidate.
                    txtPath = Path.GetFullPath(devPath);
                }
            }

            // When neither candidate exists, txtPath still holds the base-directory path, so the
            // warning below reports that path, not the second one.
            if (!File.Exists(txtPath))
            {
                Log.Warning(StringTable.mqm(), txtPath);
                // Returning here leaves map untouched. LoadCatalog still goes on to add the list
                // entries, so the catalog then holds only those.
                return;
            }

            // The three using declarations are disposed in reverse order when the try block ends,
            // including when parsing throws: reader, then gzip, then the file stream.
            using var fs = File.OpenRead(txtPath);
            // Decompress mode reads the file as gzip data. Content that is not valid gzip throws
            // while lines are being read, and the catch below logs it as an error.
            using var gzip = new GZipStream(fs, CompressionMode.Decompress);
            // Text is decoded as UTF-8. This StreamReader constructor also detects a byte order
            // mark at the start of the decompressed data.
            using var reader = new StreamReader(gzip, Encoding.UTF8);

            // Nullable because ReadLine returns null at the end of the stream, which ends the
            // loop.
            string? line;

            // One catalog row per line; ReadLine treats \n, \r and \r\n all as line ends.
            while ((line = reader.ReadLine()) != null)
            {
                // Blank or whitespace-only lines are skipped before splitting, so they are never
                // treated as short rows.
                if (string.IsNullOrWhiteSpace(line)) continue;

                // Example: a line with three '|' separators splits into four parts and is used; a
                // line with two gives three parts and is skipped by the next check. Parts after
                // the fourth are ignored, and no part is trimmed.
                var parts = line.Split('|');
                // Short rows are skipped silently with no log, so a malformed file yields fewer
                // entries instead of an error.
                if (parts.Length < 4) continue;

                // The TAC is taken exactly as written, not trimmed or checked for being blank,
                // unlike keys passed through Add.
                var tac = parts[0];
                var maker = parts[1];
                var model = parts[2];
                var catCode = parts[3];

                // The category code is compared with ordinal, case-sensitive string equality,
                // unlike dictionary keys, which ignore case.
                DeviceCategory cat;
                // Three codes are recognised. Any other code falls through to SmartPhone, so a row
                // is never dropped for an unknown category.
                if (catCode == StringTable.mqn())
                    cat = DeviceCategory.FeaturePhone;
                else if (catCode == StringTable.mqo())
                    cat = DeviceCategory.Tablet;
                else if (catCode == StringTable.mqp())
                    cat = DeviceCategory.ModemM2M;
                else
                    cat = DeviceCategory.SmartPhone;

                // Indexer assignment again: when the file has several rows for one TAC, the last
                // one read is kept, with no warning. NetworkGenerations and HasGprsDataCapability
                // come from the category alone. ModemM2M gets mqr, FeaturePhone gets ltj,
                // SmartPhone and Tablet share mqq, and only FeaturePhone rows get false for GPRS.
                map[tac] = new ImeiDeviceInfo
                {
                    Tac = tac,
                    Manufacturer = maker,
                    ModelName = model,
                    Category = cat,
                    NetworkGenerations = cat switch
                    {
                        DeviceCategory.ModemM2M => StringTable.mqr(),
                        DeviceCategory.FeaturePhone => StringTable.ltj(),
                        _ => StringTable.mqq()
                    },
                    HasGprsDataCapability = cat != DeviceCategory.FeaturePhone
                };
            }

            // map.Count counts distinct keys, not lines read, so rows repeating a TAC are counted
            // once. Since LoadCatalog passes an empty dictionary, this equals the number of
            // distinct file TACs. It is not logged if an exception occurs earlier.
            Log.Information(StringTable.mqs(), map.Count);
        }
        catch (Exception ex)
        {
            // Any failure ends up here, from a missing directory to corrupt compressed data. Rows
            // added before the failure stay in map, so the catalog can hold a partial file load
            // followed by the full list.
            Log.Error(ex, StringTable.mqt());
        }
    }

    #endregion
}
