namespace Mafi.Unity { }
