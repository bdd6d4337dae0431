// Namespaces the files import though nothing from them is used (SaveapiHelper is a misspelling of
// the class SavapiHelper); declared so the imports resolve.
namespace AvEngineCom { }
namespace SavapiType { }
namespace SaveapiHelper { }
namespace AvSrvEngine.Forms { }
namespace AvSrvEngine.Util.ArchiveUtil { }
