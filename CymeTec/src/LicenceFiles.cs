/*
 * Defines numeric codes for products, platforms and licence kinds, with zero meaning none in each.
 */
namespace CymeTec
{
    public enum ProductCode { None=0, ZalsaTor=1, CrystalDiffract=2,SingleCrystal=3};
    /// <summary>
    /// Windows is an alias of Win, so both equal 2.
    /// </summary>
    public enum PlatformType { None = 0, Mac = 1, Win = 2, Windows = Win };
    enum LicenceType
    {
        None = 0,
        EducationPG = 1, 
        StandardPG = 2, 
        Student = 3, 
        Classroom = 4, 
        EducationDept = 5,
        EducationCampus=6,
        StandardCampus=7,
        StandardDept=8
    };
}
