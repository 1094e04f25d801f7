/*
 * Display-name string for the virtual diskette controller resource type.
 */
namespace LorreTro.Migration.HyperV.WmiTools
{
    public static class OtherResourceType
    {
        public const string DisketteController = "Microsoft Virtual Diskette Controller";
    }
}
