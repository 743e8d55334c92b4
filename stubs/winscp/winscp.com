#!/usr/bin/env bash
# Stand-in for WinSCP's console, winscp.com, which can't be had here. It reads the script the
# program writes on standard input: "open sftp://user:password@host:port" (a URL: it ends at the
# first /, so user and password come %-escaped), "cd <folder>" and
# "put <file>" ("option ..." lines are taken as they are). Each file put is copied into the folder
# that stands for that server and folder, sftp/<host>_<port>/<folder>/ under the working directory,
# under its name after the last \ or /. /log=<file> appends the commands and their results there.
# The exit code is 0 when every command worked, 1 when one failed.
log=/dev/null
for arg in "$@"; do
  case "$arg" in /log=*) log="${arg#/log=}" ;; esac
done
server="" folder="" status=0
while IFS= read -r line; do
  line="${line%$'\r'}"
  case "$line" in
    "open sftp://"*)
      spec="${line#open sftp://}" spec="${spec%%/*}"
      credentials="${spec%@*}" address="${spec##*@}"
      user="${credentials%%:*}" password="${credentials#*:}"
      echo "open sftp://$user:***@$address" >>"$log"
      if [ "$credentials" = "$spec" ] || [ -z "$user" ] || [ -z "$password" ] || [ "$password" = "$credentials" ]; then
        echo "Authentication failed." | tee -a "$log"; status=1; break
      fi
      server="sftp/${address/:/_}" ;;
    "cd "*)
      folder="${line#cd }"; echo "$line" >>"$log" ;;
    "put "*)
      file="${line#put }"; echo "$line" >>"$log"
      if [ -z "$server" ]; then echo "No session." | tee -a "$log"; status=1; break; fi
      if [ ! -f "$file" ]; then echo "File or folder '$file' does not exist." | tee -a "$log"; status=1; break; fi
      name="${file##*[\\/]}"
      mkdir -p "$server/$folder" && cp "$file" "$server/$folder/$name" || { status=1; break; }
      echo "$file | $(stat -c %s "$file") B | 100%" | tee -a "$log" ;;
    option*|"") echo "$line" >>"$log" ;;
    *) echo "Unknown command '$line'." | tee -a "$log"; status=1; break ;;
  esac
done
exit $status
