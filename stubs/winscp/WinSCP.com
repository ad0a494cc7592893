#!/usr/bin/env python3
# Stand-in for WinSCP.com, the console client of WinSCP, as Toolbox's Backuper drives it
# (src/BackuperWinScpService.cs). It runs the /command arguments in order, with WinSCP's own
# behaviour in batch-abort mode: the first failing command prints an error and exits 1.
# A saved site is a folder on this machine that plays the remote server: WinSCP.ini beside this
# file holds one section per site, e.g.
#   [Sessions\mysite]
#   ServerFolder=/srv/mysite
# and the remote path /backups of that site is /srv/mysite/backups.
# Commands: option batch|confirm, open <site>, cd, put <local> [<remote>], ls, stat, rm, close, exit.
import configparser, os, posixpath, shutil, sys, time
from urllib.parse import unquote


class Failure(Exception):
    pass


def split_command(text):
    """Splits one WinSCP command into words: double quotes group, a doubled quote is a quote."""
    words, word, quoted, i, inword = [], "", False, 0, False
    while i < len(text):
        c = text[i]
        if c == '"':
            if quoted and text[i + 1:i + 2] == '"':
                word += '"'
                i += 1
            else:
                quoted = not quoted
            inword = True
        elif c.isspace() and not quoted:
            if inword:
                words.append(word)
            word, inword = "", False
        else:
            word += c
            inword = True
        i += 1
    if quoted:
        raise Failure("Unterminated quote in command: " + text)
    if inword:
        words.append(word)
    return words


def load_site(name):
    ini = os.path.join(os.path.dirname(os.path.abspath(__file__)), "WinSCP.ini")
    parser = configparser.ConfigParser(interpolation=None, strict=False)
    parser.optionxform = str
    parser.read(ini)
    for section in parser.sections():
        if section.startswith("Sessions\\") and unquote(section[len("Sessions\\"):]) == name:
            folder = parser[section].get("ServerFolder", "")
            if not folder or not os.path.isdir(folder):
                raise Failure('Connection failed: the folder of site "%s" (%s) does not exist.' % (name, folder))
            return os.path.abspath(folder)
    raise Failure('Network error: Host "%s" does not exist.\nNo saved site "%s" in %s.' % (name, name, ini))


class Session:
    def __init__(self):
        self.root = None
        self.cwd = "/"

    def remote(self, path):
        """Maps a remote path (absolute, or relative to cwd) to (remote path, local file)."""
        if self.root is None:
            raise Failure("No session. Use open <site> first.")
        full = posixpath.normpath(posixpath.join(self.cwd, path))
        full = "/" + full.lstrip("/")
        return full, os.path.join(self.root, full.lstrip("/"))

    def listing_line(self, local, name):
        st = os.stat(local)
        kind = "d" if os.path.isdir(local) else "-"
        stamp = time.strftime("%b %d %H:%M:%S %Y", time.localtime(st.st_mtime))
        return "%srwxr-xr-x   0 user     group    %10d %s %s" % (kind, st.st_size, stamp, name)

    def run(self, words):
        command, args = words[0].lower(), words[1:]
        if command == "option":
            if not args or args[0].lower() not in ("batch", "confirm"):
                raise Failure("Unknown option " + " ".join(args))
        elif command == "open":
            if len(args) != 1:
                raise Failure("open takes one saved site name.")
            self.root, self.cwd = load_site(args[0]), "/"
            print("Active session: [1] " + args[0])
        elif command == "cd":
            path, local = self.remote(args[0] if args else "/")
            if not os.path.isdir(local):
                raise Failure("Error changing directory to '%s'.\nNo such file or directory." % path)
            self.cwd = path
            print("Remote '%s'" % path)
        elif command == "put":
            if not args or len(args) > 2:
                raise Failure("put takes a local file or folder and an optional remote target.")
            source = args[0]
            if not os.path.exists(source):
                raise Failure("File or folder '%s' does not exist." % source)
            target = args[1] if len(args) == 2 else self.cwd + "/"
            path, local = self.remote(target)
            if target.endswith("/") or os.path.isdir(local):
                path, local = self.remote(posixpath.join(path, os.path.basename(source.rstrip("/"))))
            if not os.path.isdir(os.path.dirname(local)):
                raise Failure("Error transferring '%s' to '%s'.\nNo such file or directory." % (source, posixpath.dirname(path)))
            if os.path.isdir(source):
                shutil.copytree(source, local, dirs_exist_ok=True)
            else:
                shutil.copyfile(source, local)
            print("%s -> %s" % (source, path))
        elif command in ("ls", "stat", "rm"):
            if command != "ls" and len(args) != 1:
                raise Failure(command + " takes one remote path.")
            path, local = self.remote(args[0] if args else ".")
            if not os.path.exists(local):
                raise Failure("Can't get attributes of file '%s'.\nNo such file or directory." % path)
            if command == "rm":
                if path == "/":
                    raise Failure("Cannot remove the root folder.")
                shutil.rmtree(local) if os.path.isdir(local) else os.remove(local)
                print("Deleted '%s'" % path)
            elif command == "stat" or not os.path.isdir(local):
                print(self.listing_line(local, posixpath.basename(path)))
            else:
                for name in sorted(os.listdir(local)):
                    print(self.listing_line(os.path.join(local, name), name))
        elif command == "close":
            self.root = None
        else:
            raise Failure("Unknown command '%s'." % words[0])


def main(argv):
    if not argv or argv[0].lower() != "/command":
        print("Usage: WinSCP.com /command \"command 1\" \"command 2\" ...", file=sys.stderr)
        return 1
    session = Session()
    for text in argv[1:]:
        try:
            words = split_command(text)
            if not words:
                continue
            if words[0].lower() == "exit":
                return 0
            session.run(words)
        except Failure as failure:
            print(str(failure), file=sys.stderr)
            return 1
        except OSError as error:
            print("Error: " + str(error), file=sys.stderr)
            return 1
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
