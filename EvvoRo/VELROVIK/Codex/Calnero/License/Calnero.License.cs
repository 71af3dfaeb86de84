/*
 * Checks a license file by hashing its trimmed text through four different chains of SHA hashes
 * and comparing each result with a 64-character hex value stored in a license-data object. Two
 * subclasses of CalneroLicenseBase differ only in the constant strings their constructors place in
 * five parallel arrays and a Masters array. CalneroLicenseValidator.ValidateLicense takes one of
 * those objects and derives, from the SHA-256 of a fixed text, which slot of each array to read
 * and how many extra SHA-256 rounds to apply. The file passes only when all four computed chains
 * equal the four chosen slots.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace VELROVIK.Codex.Calnero.License;

/// <summary>
/// One set of license data: five 16-slot lists and a 32-slot Masters list, all filled in the
/// constructor, so an instance is ready for ValidateLicense as soon as it is built.
/// </summary>
public class CalneroInternalLicense : CalneroLicenseBase {
    public CalneroInternalLicense() : base() {
        // Each list must be at least as long as the highest index ValidateLicense reads; 16 slots
        // cover every index a low nibble (0 to 15) can produce.
        VarList_1 = new string[16];
        VarList_2 = new string[16];
        VarList_3 = new string[16];
        VarList_4 = new string[16];
        VarList_5 = new string[16];
        Masters = new string[32];
        // Slot i of VarList_1 through VarList_4 holds 64 uppercase hex characters, the same form
        // getHashSha256 returns, so ValidateLicense can compare them directly with its computed
        // hashes.
        VarList_1[0] = "A2D63294A2E5021CB9429734D39CB6A11FD76ED613C9ABFED12259B276366D20";
        VarList_2[0] = "7300C92F80AD32221CCBD9EF681285CBE7514DB28205521BF66CA2E0EDE67DA3";
        VarList_3[0] = "E457E1D38BCCD1EB6A26F13F19B2C2BB60E8EED3EB964815C852A68947021F9D";
        VarList_4[0] = "D01E86464800A8ED384B2151CBD35E73E9F1ABAA3C89B372EB2A5708F533178A";
        // VarList_5 and Masters hold braced GUID-form strings rather than hash text.
        VarList_5[0] = "{AFCBA890-3B04-4291-9D5B-190F6C4FE18E}";
        VarList_1[1] = "7CB669C827FC8A2EFBE6074E7FBA84FC79AB956FAB16DC238BC6BEF92685023F";
        VarList_2[1] = "8DBA493F7CFEE8A2443EF47787AC7234A3C85BBAB4FA43C0BCFC9212258E73AE";
        VarList_3[1] = "346ED00834A1F8CDB1AC1A090DD0B06DD4F30014D4DA9DB8D8093873740D10E9";
        VarList_4[1] = "6FAC94A71BE7A48CD3369506F0DFE11F00CAB3C3A45EE20406B2F185A5B3D810";
        VarList_5[1] = "{89F90432-D4A4-4D19-A219-E5C893DD2246}";
        VarList_1[2] = "896F40E3318D499FB9FE0EAE47781CFD36B699001BEFDEDB2FEF97714EDF33DA";
        VarList_2[2] = "AD66F62DD1257AC55056D3FD0FB2B68A521F17722E855112F4DEF31BA5C3BFE0";
        VarList_3[2] = "EA9C1B40C0C88C523589356A3DDBA8DD9050354985AA92B8479F18A80873EB65";
        VarList_4[2] = "F76256561FA7990D8AD75C3315749EC9C61656B4B3EB84FB12D542B18DB68EE8";
        VarList_5[2] = "{CBD8C7A4-06C2-4898-95A8-C68A9AF03842}";
        VarList_1[3] = "4BEFAF45768CDE1D65886C6651ABF35C449B65649497E45C1CF86022DFB2437F";
        VarList_2[3] = "8C45B1A3D7DCC1F0D63DD5DD1F1C0FB38DE79540043E9A24D7A30E217DFC6F24";
        VarList_3[3] = "9C20C726654AE274EF3BD9765FC21C43054335DA98C2052DB91276E45AD87094";
        VarList_4[3] = "A1F59D3585D17544AA25099F73B900367255D1CEE7F141A44167B1219A2C972A";
        VarList_5[3] = "{40491BBB-C540-4963-AAD3-F62FA2E78AA9}";
        VarList_1[4] = "DF53D4E63D45D7C12B6B62E9D44EA719F3B4652FE3885D3068C64DDDAADA6611";
        VarList_2[4] = "E4EA50059A7CB12080158F2CB0D34AC64B5BF9E659DE27740E5CED1CF670304A";
        VarList_3[4] = "ADD17A52E6F40E73F2AD4D711EE46851EA9FD3710B22998850F3D224F7235E7B";
        VarList_4[4] = "302B99471183171545CD7839B78419F907A0922DC36B15006281074A9343C8F2";
        VarList_5[4] = "{B9E630AD-E8CF-4E3E-816D-D3A23D6C80F4}";
        VarList_1[5] = "D467BD2DDBA3C68DA8BA11B74EB3CE2CA66AD54D6C550BCD10DF7A7F74EA4B84";
        VarList_2[5] = "057B32DF7B42E6CE9EB7E4012BA6E3C85695B9C9DF9F896610C3C92BB215AE9F";
        VarList_3[5] = "4EAFB7F689BF0F1C06C2D56151A51098F4B31FAFBDBC5236895B894C57F6C91A";
        VarList_4[5] = "2C77FA31A9E66C0C344AF44891D1C62AA5E7BD59075DED60A51F384CF6B7FA31";
        VarList_5[5] = "{D8968F3B-BED5-4850-8C6D-3E9B8FE334A5}";
        VarList_1[6] = "5211AC06B8B048DCDCA69D28155C0CABD358EC34997CF86BD2B1DE717C039B4B";
        VarList_2[6] = "E8630889345AD9ABCC23C5B52F7A1BB630993429931E30358B863DC8E783F376";
        VarList_3[6] = "BE2A65AE4F24A2019627F8C64F469DC4AE35B9EFEE2C2EB6D8C860FA8D69C3BA";
        VarList_4[6] = "AD33FA7887345AE986CB1283AE9E72635C255270748B1F46E20D3525A3F3096B";
        VarList_5[6] = "{C2585380-3D57-435F-9794-1FEEEBB33AEB}";
        VarList_1[7] = "A4C562C83FCA979B948F1C4F6D1ABFE8C93DB5815F2E7671D308A636FA09B08C";
        VarList_2[7] = "753E9F7651D6B2BE7A2BAB17F881C469A43689DBE11280B44A1040A2901E86F7";
        VarList_3[7] = "63BD8DF8AA121166AE89010D6CF048D1049547673379525C398450B2CA7D2C40";
        VarList_4[7] = "EF732D1914C81775124A805D2FDB0361E2FDAD11E94BF4AEB866029F2905EC35";
        VarList_5[7] = "{57366B95-371B-4662-A56E-0C0DB1D12BBC}";
        VarList_1[8] = "5AA38E4586CE3D9D2FFF5B17A2E526C219FC7515BFE12135B70D388525E763CD";
        VarList_2[8] = "C123FBD21D6148AACC8393C48D405CCC2127C4CE74A699D2A6E3D5ED04651DD6";
        VarList_3[8] = "9303F5AAFF179357F68C8FF029FFEBEACB083744FDA5D428605BE74032799C5E";
        VarList_4[8] = "FC1A904F98702D894459EFDDB02C25A6C763A6570DB15A5A4AA4E343C8B8C028";
        VarList_5[8] = "{6C16AC3C-44B4-4F1E-BA50-D472F7E4D1AF}";
        VarList_1[9] = "EA06D622C1726F01550D6BB94BA00FA990762430E6A75DEBB6FAA59E273734F7";
        VarList_2[9] = "1ECDD34734B0D541ED807E35CEB5AB6A6F442C12468DFCE622237B0E09867058";
        VarList_3[9] = "EF4AA135FC5842B03DD2AE96CB7C8F8B4F9C5B5639DF3D63319E5D2F48E14F99";
        VarList_4[9] = "CBC72D5B65EFEE0D278E5EB7AC574CC8D0055BE4C4AFFD117898B596A97A2197";
        VarList_5[9] = "{C10C85FA-CDD6-4DEA-B481-8329312B38F2}";
        VarList_1[10] = "2A8CF693A317EE78F1D0BE7CF2FDF05F765980821EC4CAABA6D0A5687188FA59";
        VarList_2[10] = "DCDAE94BAF6FA1D3450BD3385F4319E51D6375501B61147EBC76E54AA3F652E9";
        VarList_3[10] = "F8BAFB9B265A1D4FC77C19B05AD156F93460F9CEE19DDBCD6A2280AFF95DCA11";
        VarList_4[10] = "213FE5D6F4FCA7C20D67E0EC7F30125FAF2876198AAA4D1A8F413AE7736EDBA1";
        VarList_5[10] = "{0FB2EB87-3A5E-42C9-8CFA-CA82EDCA1329}";
        VarList_1[11] = "F9D40C33E4800796AF0827F3136102AEFCCA6BCE9ED1970ADA379753D5DAC0DC";
        VarList_2[11] = "95F7BBED81BF1DC5E12E57A67BABE659F96EBDEC023FC965360B62E77627BBAD";
        VarList_3[11] = "6C9B6BC4A88D14389F2847AF5E5A9D4A77563AE5C4954403A502FAC01195C8DA";
        VarList_4[11] = "36DA1688E5DA678C7BEA3BD43949E1EF149CD21038C084CD55FEC085512028EA";
        VarList_5[11] = "{986D0385-9C1F-4ABD-8B7C-2A5F807A6751}";
        VarList_1[12] = "7276E809CF7B2C8756CB00DBDA61385A8EFB7FBB2F8FAD9A11FE0190437645BD";
        VarList_2[12] = "490BA2DC3189B43325C0A72F1E47D0D7810252B1F8A2EAE3408A63156B70E3F4";
        VarList_3[12] = "C9D8E033951DB509C23FFD8CCBC22FA6F8872C728778BF8A287E5CEB06A55FB7";
        VarList_4[12] = "C5C9F3118BF350B5F52DFD05A85E7394085994EC4436F4541D5843022DCFDE39";
        VarList_5[12] = "{F27CF471-B8CA-4DA4-B252-238098DB5018}";
        VarList_1[13] = "67248407C45D9D56EB33D1A4A193307A67524FE464A5DAE0559EE6B92E345F39";
        VarList_2[13] = "2F05918831D395471BC393806A6C4632F5574149F068229AE89CCDDE55E8B174";
        VarList_3[13] = "62ECDCE70FDAC3EEAE8404CA623FA1A6EDE71E179A9939EDD432DBD69D491DF5";
        VarList_4[13] = "2E882212A9464A6CB245082E3B1FE9214D03E0DD4CFC007B3990B9A09292F111";
        VarList_5[13] = "{A0D05302-D6BA-464E-8879-CF0F49E724C5}";
        VarList_1[14] = "EC02A586FD47BC3A470ACF3B906B0DB84EB3BFAF5E45FCE20B451E322E61F73C";
        VarList_2[14] = "FA237053FC17C0DA77BA7294C95B82E35DEB16C5ADE507224254EA4C10B9A139";
        VarList_3[14] = "A90A26B0E58D1D0313504E68826950EC9940EC509C09BF9E543BCBDB0BB99063";
        VarList_4[14] = "B09C00CAF7FB748E6E3D3CCDF8BF168E0541052AE81868C12D3C3CE00477D291";
        VarList_5[14] = "{520B9C1B-8DD2-4A0F-BF3C-3C8BE8CE56DA}";
        VarList_1[15] = "90DFA2AC8F989FBF9F6C792008BFA6420C132B0F79C2A5E2EA6ECF3278D37EAA";
        VarList_2[15] = "99FFE11CF193F5709F90FDD2668F7081FD76AB521FFCE3C67F0DAC6C344C2603";
        VarList_3[15] = "5CC5D9798091182DAD0BA7F6AFCC1153526139B9BB2AEA96C65FDFB3442CC77F";
        VarList_4[15] = "589C03EB2BB1017131BA66C9572BE82F5B6FCE3FCD7A2F6716F6EC6491DF2FDD";
        VarList_5[15] = "{AFCEABBE-020A-47BE-88D7-8FCDF342AF6C}";
        // Masters gets all 32 of its slots filled here; nothing in ValidateLicense reads this
        // list.
        Masters[0] = "{BBD88722-F065-449C-A667-8A50B142C453}";
        Masters[1] = "{69F89768-684C-4AB0-87FD-67266C7FF3A3}";
        Masters[2] = "{3C77D8A2-0E70-48C9-B885-BB2467958F21}";
        Masters[3] = "{04B3C04E-7430-4507-9CAA-1E4A1C7211C9}";
        Masters[4] = "{A1EEB724-A0CD-44EA-81FC-A1892F28CD20}";
        Masters[5] = "{9E83D826-4531-4060-8CB9-E9FDB7D1FF17}";
        Masters[6] = "{C04CB764-3027-447D-A52B-5279CF9B27EE}";
        Masters[7] = "{2AE03E0C-32C3-46E6-9777-C2A22227CD94}";
        Masters[8] = "{7288477A-D4BF-4B49-8AF6-155620840365}";
        Masters[9] = "{7849FAB8-EC25-441C-B82F-5A36050C214F}";
        Masters[10] = "{564336F0-F32E-4CF1-B46A-6F1F2393CC0C}";
        Masters[11] = "{914767D6-7185-405F-B813-161DDC46F2D1}";
        Masters[12] = "{14346050-41F9-4F3B-8900-64B668A06A31}";
        Masters[13] = "{F0E69B43-AD54-46F2-B64F-2663FAA60F72}";
        Masters[14] = "{0E6E5FD6-63CB-46A5-B07D-1F8FDBAC7C73}";
        Masters[15] = "{D606D68D-B77C-479F-A3F7-3AC4773D6782}";
        Masters[16] = "{4BF674AE-1B1B-4500-A368-A8C8BDDB5C59}";
        Masters[17] = "{1416106F-17EA-47A6-85A7-C1A7493B2C63}";
        Masters[18] = "{E358F0E7-1D76-425A-934E-3CB7EA47B70E}";
        Masters[19] = "{653157AB-7EE4-4C12-B92F-3B44DEFCBC67}";
        Masters[20] = "{8E1ECC79-0194-4A39-9D2C-E2698FBF8C6E}";
        Masters[21] = "{25DEFDA1-993A-4074-8E0F-768795655EB6}";
        Masters[22] = "{5F5885BF-D4E1-47DA-9686-212F0B33F919}";
        Masters[23] = "{56498DCE-E363-42C6-B272-9327F61B79B9}";
        Masters[24] = "{EBEC2D88-9FD4-4E4B-BE67-2F71D55C36BC}";
        Masters[25] = "{02920429-A4E4-4549-9E3E-3C2B9839AE53}";
        Masters[26] = "{22ADEAC1-64EF-4B96-89C2-026B19EB726F}";
        Masters[27] = "{1C032E28-461D-4ECC-A434-D24FB54E75FE}";
        Masters[28] = "{53105088-8188-440B-B081-239554B650C1}";
        Masters[29] = "{06F617F0-EDCD-4C44-85E3-654311A4E90B}";
        Masters[30] = "{AB4009D6-5CBB-430B-8E70-86BB196A3DC6}";
        Masters[31] = "{0A8CDF9B-4620-4D1D-AB5A-2339675F7AD2}";
    }
}

/// <summary>
/// Has the same layout and slot counts as CalneroInternalLicense but different constants, so a file
/// that matches one set of values will not match the other.
/// </summary>
public class CalneroInternalAdvancedLicense : CalneroLicenseBase {
    public CalneroInternalAdvancedLicense() : base() {
        // These arrays replace the null fields left by the base constructor; the sizes match those
        // in CalneroInternalLicense.
        VarList_1 = new string[16];
        VarList_2 = new string[16];
        VarList_3 = new string[16];
        VarList_4 = new string[16];
        VarList_5 = new string[16];
        Masters = new string[32];
        // The values sit in the same slots as in the other license class, which keeps
        // ValidateLicense's index choice valid for both.
        VarList_1[0] = "15166D0527EA18B3EAEAEDB48FDC3FB281C075D8AA68539243A8BB6C1A9370DE";
        VarList_2[0] = "6E963D4E65BCABE92DA66004CB44512B66169566A1368E6F41DE807B50DFFC14";
        VarList_3[0] = "820905B18307AB7AB922E5629BA31EEDA9D521205A9A47184FE58CBB65789B3B";
        VarList_4[0] = "B7823DB29525A87EDFC878F5AE9D2C95C06DB263EE543CE7B66E2AD487B6A767";
        VarList_5[0] = "{4E9D4E88-36AB-48A4-A4F8-4FC567F56222}";
        VarList_1[1] = "2AFB46C28F16012EC9118357496720A040B88AE1417F76982B09DC97E295A59B";
        VarList_2[1] = "E247A0080D44978F4C4D9913C1696FC2F00A5486B4BFCBA8D8A33C9F5F697BF4";
        VarList_3[1] = "AC98D7CB6AD78C5F753126040863031F9A16C050E11A35979D67A3B978B31AE0";
        VarList_4[1] = "88A0BFC8A9BC3DEDFE0213CCBA5DEE5A74265BE3F904C4683E1CF078E7499ABE";
        VarList_5[1] = "{94C817A9-2409-4DBC-BC82-2CF3598C7EB9}";
        VarList_1[2] = "2C6E596F37EFEC0554E5395273B267BBBFB7BC8D1F888F5B56B5FF8C449BA29E";
        VarList_2[2] = "1163708C43F3C9C297EB8BC4B58238F77BB517BE1A523D49703748AF5E6EE891";
        VarList_3[2] = "2DF3CB403E47A025F22E878E6C0F1EC68CD71C220F52E839B78DB654855502F5";
        VarList_4[2] = "17195E149F27843F115A67A95812D07FD94ED7557A10A24167872CCCB0E4466B";
        VarList_5[2] = "{4143DB18-6019-4E17-AAC0-E262A23B4F69}";
        VarList_1[3] = "DD3DCFD135599BCCFE11F79440FF9BCD4DE0B2226BAC7BF624DE1A5D66BE9193";
        VarList_2[3] = "0B090DB8B30CD6379714F14A17B8CC3C1D910861B7E1053DCCE39833BB74D90A";
        VarList_3[3] = "25E4599C68A3A1EABF365D2C4270391E423E62F61762E19CDBBE97E24F5CF9AF";
        VarList_4[3] = "28C2F1FCAA6345323D0A33CBED61DC6436A95CFC93E260A2F4FB5C05B19FA1D6";
        VarList_5[3] = "{C7BF62CA-89C0-418E-A953-4640E0349FF5}";
        VarList_1[4] = "7CAE83FD08FD0BD6928AC1F786E58FC7E5E1F9DAC4F0149F8131D90D4570BB3F";
        VarList_2[4] = "5B5729B88DFE64085F854BFA9F01196B70C3A8127467EF4AF7F693E667D7C2BA";
        VarList_3[4] = "2049CA530B9A50B97CC9EC15356B1371DC18EE1B257E18C6E23E68E62247518A";
        VarList_4[4] = "B66497493493E46AA65EADAC65E17F860B11FE44C1E82E828B2273B6CFE3F06D";
        VarList_5[4] = "{585A049B-0DA2-4031-BE1F-19989E46C39C}";
        VarList_1[5] = "E1AC67D7B33978CD7004FD56AB52D1735E12178BDEC5997BBEE0CB3D7D944235";
        VarList_2[5] = "0A31AF0F12DD5B44D44AED7FDD305D1A8CC3D54187D228FB82A557367F6FCEF0";
        VarList_3[5] = "F62926770DE96D493505659B6F3389EB425F9578F13D224B69ED2C7CC540FA24";
        VarList_4[5] = "2EB53132D3FF63DF8126D5829559BDD67B2D8C6A56E49FA3F5D6EDF3379AE449";
        VarList_5[5] = "{F96B6B1B-7901-4DC8-883D-0883F41539A3}";
        VarList_1[6] = "12E2207ECF3B43E9BE8F076E1D6C8EFB624400E1487917ABD9A7C1151585CEFA";
        VarList_2[6] = "88FBF4F570F4E3C645ABE9192189F86FC54939A381FF4B6DAD9D0FB24804F4AC";
        VarList_3[6] = "B52E4E5958F00B338FD74832C04ACCB18C6F840C943988EC317321F8CBEADF5F";
        VarList_4[6] = "67A32D974E687ED3590A63F8B7093D6EEABEB1D7C7E97FE913F385AF7A763D28";
        VarList_5[6] = "{7BAF5A9C-B3C4-4A85-BDE3-7A28E1630110}";
        VarList_1[7] = "CE5654162701DD55BB8C06E6E211C63C2492F00E8C629DB5A9DFD7FDD7E2F363";
        VarList_2[7] = "7DE88EBA784257E7946A2EF4980585DDC597F284344E0404AE7FC98E5E4AA828";
        VarList_3[7] = "88FF7D7F3F45F0F8809BB4D2D7762E040EB18BC97FD6B87D3BD0A842586852FD";
        VarList_4[7] = "B1883FEECE90CE3B8937B4835A5B2FD6C47DF40C94AA79E88FA1AFFFACBDCF1F";
        VarList_5[7] = "{E7F8D33F-FFF5-452B-86A2-AEF051BBB601}";
        VarList_1[8] = "4B6EFC0F915E75523DD6839DC70D4FF5AA5246F7A0421229A2CD8467E39E9814";
        VarList_2[8] = "1CFEB63F3DDCFDA6529FC202B030E28FEA413A48EF458E8091C3CC2D89DBC53C";
        VarList_3[8] = "A1EC54741CA0765F11070DD4650A50D045C7376FA0C370EB460535F2E9E19A82";
        VarList_4[8] = "4F64391E640EAE987C0C4701153D84324101845CC27C767E7C1695D2C1FF733D";
        VarList_5[8] = "{1202C788-CB53-4AC3-9AD4-5AFBCC0E78C6}";
        VarList_1[9] = "A70E4A644053D7F399DA548FC6F4845DC9961C685CBAF14E81C1C91955E9AF8C";
        VarList_2[9] = "84DCEC34DABDE702BE09A61B8443E70546D420343638E623F2E99A3C7B446DFD";
        VarList_3[9] = "016AD28F99E2304951143FBDEEA9E332E2DFD8FD01DE68148A3EF8166ABA6D0D";
        VarList_4[9] = "F9F7223E4C5802CA44E946ABA83577E773A5C2ACB0D73762924968E988CD7519";
        VarList_5[9] = "{2EC6813E-27FD-4973-AB08-3912CA49C11D}";
        VarList_1[10] = "5E934B33CE863E2DFF0E131617A0E1EB7ED8B58C91EA0A55509F328087A16DA7";
        VarList_2[10] = "3E99E4335CA6F766CADF5319CD05D2C0D93DB9A58EC5BB7EC8CF48E8A50468B7";
        VarList_3[10] = "4EB3CFAAC2402B807E38A9E23F61E8F8B0C0681E67C2600EDA80A1E927A44D9F";
        VarList_4[10] = "3B57392A3EA35A56237BB16AF36739E75ECF30A063BE9C02BBF61E06754C1AA2";
        VarList_5[10] = "{541FA15A-9D2F-46E8-BE59-F82B9EBF88D6}";
        VarList_1[11] = "52F8DCBEC31CFBCFAAC24DCA5EF6FA89D136A18D81E7FC5D7DB4A3706FB771F1";
        VarList_2[11] = "415156809A1B13CC15D9A630E15AFC42572B8A4233C8DAF43D615D551A6CBE85";
        VarList_3[11] = "4117E90AA701AD0CDFCB2517C68FE29F5AAE0A0FF7FAFBCE59C5E45E80A4B99A";
        VarList_4[11] = "D5394E48D6D78FDE287E64C431F2214D47990D7E71DDF4287B526CFE38673CFA";
        VarList_5[11] = "{2790E4B7-7F69-4993-8B04-3BD7BB6C72D9}";
        VarList_1[12] = "937770F1D880964BDB61CA7623F6DF04F01BA1547C5207F6CF3F1A8AA33A3669";
        VarList_2[12] = "44AAED5C6D96D361B6CD023C5E936FFE30E5E097C9523B271A5215B03FD66684";
        VarList_3[12] = "DBB1473479248E8EF67B967C0E1F8AFFE5CDEC823F41B216251929E4264CB6F6";
        VarList_4[12] = "5B2FB8E70B209C49BE391240721EA9CFC16ECAF54EB0E0B746E627B85C7842A2";
        VarList_5[12] = "{E6BED5B7-7F27-4DFD-B0FF-12331096726E}";
        VarList_1[13] = "D6FFC177EC2E8E2D4E6B755859EEEF3EC4D2E80CDF12FB58412D20CE6D1F2E21";
        VarList_2[13] = "91F8CE40676B9A5ED82EE8BD0787315084F29A95F52A997666719E62DA8321F2";
        VarList_3[13] = "52E1EC26096C81FAFFDC40B6AB251985F612E21B4F652BD007BE89401F9C56CF";
        VarList_4[13] = "D2F88D8320754AAB3AAAC42A8079059B1800582295572B2A385DB850299B08AC";
        VarList_5[13] = "{7D8ED740-AFA1-4751-B954-F711487710E8}";
        VarList_1[14] = "30B56904E1036F6001A1F5B4D2F19D5B7C85420DEE5CC67FDD676DC60AA117F1";
        VarList_2[14] = "430ADD7DD1B74C9555F254A7F5CA813BD0F79EA8DA2230E26B366539B976CEAF";
        VarList_3[14] = "6E7E42835012DAFCAE0EFB6A9415582EA333F6FA59A1776C3CFFCC34043AACC4";
        VarList_4[14] = "937A7E8BACE11DB169C3582FAA91538A8350075469ECB444A450FB80B2989091";
        VarList_5[14] = "{8CABDB6C-220C-48C2-973B-F5203DB3CCFC}";
        VarList_1[15] = "A2262AD1F1FE9E5D264227578CC6E3E17FFDA594FD724647BBC69F25FFCF5DA7";
        VarList_2[15] = "AB62354B73376BD429603DD4F03911B6A043E3E3BF2F9D5C7416396C5CD897D8";
        VarList_3[15] = "1C2AE00825295224F76A9852917BDB7B6C0C41DF5591E54C14F78A9EE26C8C72";
        VarList_4[15] = "B4295AEEB47B6CF015FA53F466B71F05A0B14AD9957FC663AB80D8AFFF064D59";
        VarList_5[15] = "{1A519552-BBC9-454D-957D-EC81FE3528C0}";
        Masters[0] = "{86B8CF8F-875E-4D20-829D-639BE5BD13A3}";
        Masters[1] = "{856DC6EC-D507-401F-9E6F-76D77EBEEE12}";
        Masters[2] = "{FB14A9F7-863F-4DD3-9EC5-7A77723AFEC8}";
        Masters[3] = "{42627E1B-E561-4ABD-A1F8-6B7B94354144}";
        Masters[4] = "{A07594FF-74E8-4BE3-B406-BB1794A80966}";
        Masters[5] = "{37863CF7-5591-4EB8-844C-1B602561C3D9}";
        Masters[6] = "{D8B7FA54-4269-4196-8845-3032B99B35E3}";
        Masters[7] = "{1D6EFB15-9DAB-41E4-A6BF-5DA8F09481E1}";
        Masters[8] = "{77808719-F499-4299-B9E0-D1BE1EF0FB9F}";
        Masters[9] = "{3C98AC90-454E-4811-B6DA-A404E2857125}";
        Masters[10] = "{4CA4F6AA-4F73-4C0A-9E84-0928FE3BC29F}";
        Masters[11] = "{1C121A6A-5C15-4D48-8E2B-E5C505954D91}";
        Masters[12] = "{65D6D12E-425A-42E8-9D1F-4B00C58B46DD}";
        Masters[13] = "{9BA2AF0A-6600-4537-BDFA-7030C0540F6D}";
        Masters[14] = "{C80A6B19-F9F9-4D9F-8A0C-749F01237DC1}";
        Masters[15] = "{B3A7FDCF-2172-426D-AA7A-97BB687755BE}";
        Masters[16] = "{86C6B531-49B6-40B2-9239-8A430128C845}";
        Masters[17] = "{F9704BA8-BB24-4C69-91C0-CD153065AE08}";
        Masters[18] = "{5848A224-B3A1-46F6-8A29-C53135A8B381}";
        Masters[19] = "{CD6580DA-566F-4FBA-B346-A1F4CE65CC60}";
        Masters[20] = "{B94610FB-86BC-49E2-8B73-8B577BBC9406}";
        Masters[21] = "{0716DCD1-F22F-4D49-9168-0F6BE35AA501}";
        Masters[22] = "{A28318AF-B810-4C13-8E37-4BD0AAA45C4A}";
        Masters[23] = "{373AAE6C-5D85-4FC9-A62E-0ADAA6AB0ACE}";
        Masters[24] = "{B2E7E56F-6B29-4794-97E4-32350EE28985}";
        Masters[25] = "{D7053BFE-BFD9-45BB-8918-F1A56F3889CB}";
        Masters[26] = "{E0A5A512-5F9B-4790-9FFA-9575880B9984}";
        Masters[27] = "{ADE3649E-6B64-478D-B150-FFC9A2A586EB}";
        Masters[28] = "{1CB6687A-754F-4A73-88A4-4ADC74A8487A}";
        Masters[29] = "{7DE1DA9B-D091-43E2-B61C-3D82EC57C6DC}";
        Masters[30] = "{58FD8114-4E2E-43A2-B99A-2F504FCF1B52}";
        Masters[31] = "{D5D2D22C-C61F-49A3-A081-746A6FEDC29C}";
    }
}

/// <summary>
/// Common shape that ValidateLicense reads, so any license set can be passed to it as this base
/// type.
/// </summary>
public class CalneroLicenseBase {
    /// <summary>
    /// The first four lists supply the expected hashes for the four hash chains in ValidateLicense,
    /// in the order registration, id, comment and name.
    /// </summary>
    public string[] VarList_1;
    public string[] VarList_2;
    public string[] VarList_3;
    public string[] VarList_4;
    public string[] VarList_5;
    public string[] Masters;

    /// <summary>
    /// Leaves every array null; a bare instance passed to ValidateLicense would throw
    /// NullReferenceException at the first array index, so subclasses must assign all lists.
    /// </summary>
    public CalneroLicenseBase() {
    }
}

/// <summary>
/// Hash helpers that all share one text-to-hex format, and the license check built on them.
/// </summary>
internal class CalneroLicenseValidator {
    /// <summary>
    /// Returns the SHA-256 of the text as 64 uppercase hex characters.
    /// </summary>
    public string getHashSha256(string text) {
        // Encoding.Unicode is UTF-16 little-endian, so each character gives two bytes ("A" becomes
        // 0x41 0x00); a hash of the same text encoded as UTF-8 or ASCII would differ.
        byte[] bytes = Encoding.Unicode.GetBytes(text);

        SHA256Managed hashstring = new SHA256Managed();
        byte[] hash = hashstring.ComputeHash(bytes);

        // Each byte becomes two lowercase hex digits, padded with a leading zero when needed (byte
        // 0x0A gives "0a"), so the string length is twice the digest size.
        string hashString = string.Empty;
        foreach (byte x in hash) {
            hashString += String.Format("{0:x2}", x);
        }
        // Uppercasing makes the output match the uppercase stored values under the case-sensitive
        // == comparison in ValidateLicense; for example byte 0xAB becomes "ab" and then "AB".
        return hashString.ToUpper();
    }

    /// <summary>
    /// Same encoding and hex format as getHashSha256, but the 20-byte SHA-1 digest yields 40 hex
    /// characters.
    /// </summary>
    public string getHashSha1(string text) {
        byte[] bytes = Encoding.Unicode.GetBytes(text);

        SHA1Managed hashstring = new SHA1Managed();
        byte[] hash = hashstring.ComputeHash(bytes);

        string hashString = string.Empty;
        foreach (byte x in hash) {
            hashString += String.Format("{0:x2}", x);
        }
        return hashString.ToUpper();
    }

    /// <summary>
    /// SHA-384 gives a 48-byte digest, hence 96 hex characters, in the same uppercase format.
    /// </summary>
    public string getHashSha384(string text) {
        byte[] bytes = Encoding.Unicode.GetBytes(text);

        SHA384Managed hashstring = new SHA384Managed();
        byte[] hash = hashstring.ComputeHash(bytes);

        string hashString = string.Empty;
        foreach (byte x in hash) {
            hashString += String.Format("{0:x2}", x);
        }
        return hashString.ToUpper();
    }

    /// <summary>
    /// SHA-512 gives a 64-byte digest, hence 128 hex characters; ValidateLicense uses it as the
    /// second stage of all four chains.
    /// </summary>
    public string getHashSha512(string text) {
        byte[] bytes = Encoding.Unicode.GetBytes(text);

        SHA512Managed hashstring = new SHA512Managed();
        byte[] hash = hashstring.ComputeHash(bytes);

        string hashString = string.Empty;
        foreach (byte x in hash) {
            hashString += String.Format("{0:x2}", x);
        }
        return hashString.ToUpper();
    }

    /// <summary>
    /// Reads the file at Filename and returns true only when all four hash chains over its trimmed
    /// text equal the slots chosen from VarList_1 to VarList_4 of LicenseData. Hashing is one-way,
    /// so the check compares digests and never recovers the expected text.
    /// </summary>
    public bool ValidateLicense(string Filename, CalneroLicenseBase LicenseData) {
        // Fixed text whose hash seeds every index and round count below, so these choices are the
        // same on every call and for every license object.
        string txtCompKey = "Calnero License Validator";

        // The 64-character uppercase hex result is what the byte lookups below index into.
        string txtEncKey = getHashSha256(txtCompKey);

        // ASCII turns each hex character into one byte, so indexes 8, 14, 21, 23 and 26 all fall
        // inside the 64-byte array.
        byte[] bytesEncKey = Encoding.ASCII.GetBytes(txtEncKey);
        // Each byte is the code of a character from 0-9 or A-F, so its low nibble is 0 only for
        // '0' ('7' is 0x37 giving 7, 'A' is 0x41 giving 1). With a nonzero nibble the four counts
        // are the constants 1, 2, 10 and 15. Each count serves as both the slot to read and the
        // number of extra hashing rounds, so changing one constant moves both together.
        int registrationLicenseHashRepeats = ((bytesEncKey[23] & 0x0F) != 0 ? 1 : (bytesEncKey[23] & 0x0F) - 1);
        int calneroIdHashRepeats = ((bytesEncKey[21] & 0x0F) != 0 ? 2 : (bytesEncKey[21] & 0x0F) - 1);
        int commentHashRepeats = ((bytesEncKey[14] & 0x0F) != 0 ? 10 : (bytesEncKey[14] & 0x0F) - 1);
        int calneroNameHashRepeats = ((bytesEncKey[26] & 0x0F) != 0 ? 15 : (bytesEncKey[26] & 0x0F) - 1);

        // The slot read from each list is the same number used as the round count for the matching
        // chain below, so the stored value in that slot must be the result of exactly that many
        // rounds.
        string registrationLicenseHashRepeated = LicenseData.VarList_1[registrationLicenseHashRepeats];
        string calneroIdHashRepeated = LicenseData.VarList_2[calneroIdHashRepeats];
        string commentHashRepeated = LicenseData.VarList_3[commentHashRepeats];
        string calneroNameHashRepeated = LicenseData.VarList_4[calneroNameHashRepeats];
        _ = LicenseData.VarList_5[bytesEncKey[8] & 0x0F];

        // File.ReadAllText throws if the file cannot be found or read, so ValidateLicense does not
        // return false for a missing file; the exception goes to the caller.
        string registrationLicenseData = System.IO.File.ReadAllText(Filename);
        // Trim removes leading and trailing whitespace, so a trailing newline or spaces in the
        // file do not change any chain. This chain is SHA-512 of the SHA-256 hex text; each inner
        // result is hashed as its UTF-16 hex string, not as raw digest bytes.
        string registrationLicenseHash = getHashSha512(getHashSha256(registrationLicenseData.Trim()));
        // The id chain applies SHA-1, then SHA-512 twice, so it differs from the registration
        // chain even though both start from the same file text.
        string calneroIdHash = getHashSha512(getHashSha512(getHashSha1(registrationLicenseData.Trim())));
        // The comment chain is SHA-384 followed by SHA-512.
        string commentHash = getHashSha512(getHashSha384(registrationLicenseData.Trim()));
        // The name chain is SHA-512 applied twice; all four chains end as 128-character strings
        // before the loops shorten them.
        string calneroNameHash = getHashSha512(getHashSha512(registrationLicenseData.Trim()));

        // The <= makes the loop run count+1 times; with the count at 1 the registration hash gets
        // two SHA-256 rounds, and its result is 64 characters long like the stored values.
        for (int i = 0; i <= registrationLicenseHashRepeats; i++) {
            registrationLicenseHash = getHashSha256(registrationLicenseHash);
        }

        // With the count at 2 this applies three SHA-256 rounds to the id chain.
        for (int i = 0; i <= calneroIdHashRepeats; i++) {
            calneroIdHash = getHashSha256(calneroIdHash);
        }

        // With the count at 10 this applies eleven SHA-256 rounds to the comment chain.
        for (int i = 0; i <= commentHashRepeats; i++) {
            commentHash = getHashSha256(commentHash);
        }

        // With the count at 15 this applies sixteen SHA-256 rounds to the name chain; each loop
        // ends on a SHA-256 call, so every compared value is 64 uppercase hex characters.
        for (int i = 0; i <= calneroNameHashRepeats; i++) {
            calneroNameHash = getHashSha256(calneroNameHash);
        }

        // Read the license from file and compare it with the stored license values
        if (registrationLicenseHashRepeated.Trim() == registrationLicenseHash.Trim() &&
            calneroIdHashRepeated.Trim() == calneroIdHash.Trim() &&
            commentHashRepeated.Trim() == commentHash.Trim() &&
            calneroNameHashRepeated.Trim() == calneroNameHash.Trim()) {
            // Reached only when all four pairs are equal; the && stops at the first mismatch, so a
            // single differing chain gives false.
            return true;
        }
        else {
            return false;
        }
    }
}
