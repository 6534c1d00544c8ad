namespace PriviRen.RC.DDClientLinux.Xfer;

/// <summary>Каталоги користувача: ім'я, UID, GID, домашній каталог і стандартні теки.</summary>
internal sealed record UserFolders(string Name, uint Uid, uint Gid, string Home, string Desktop, string Documents, string Downloads);
