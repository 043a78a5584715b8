#!/bin/bash
# 依存の導入・ビルドと、テスト／起動／セットアップ動作の実行。
#   ./run.sh test         全体をビルドして全テストを実行
#   ./run.sh start        アプリを起動（DISPLAY が無ければ xvfb-run の下で）
#   ./run.sh setup [/u]   セットアップ用カスタムアクション（/u はアンインストール）を実行し、ログを表示
set -e
cd "$(dirname "$0")"

missing=$(for p in mono-complete xvfb xauth libpcap0.8 fonts-ipafont-gothic; do dpkg -s $p >/dev/null 2>&1 || echo $p; done)
if [ -n "$missing" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends $missing
fi
dotnet build PacketReplayApp.slnx -nologo -v q

stub=stubs/NpcapInstaller/bin/Debug/net48/npcap-installer.exe
case "$1" in
test)
    xvfb-run -a dotnet test tests/PacketReplayApp.Tests --no-build -nologo
    ;;
start)
    # 製品のセットアップが本物のインストーラを同梱する場所（exe と同じフォルダ）に代役を置く
    cp $stub PacketReplayApp/bin/Debug/net48/
    cd PacketReplayApp/bin/Debug/net48
    if [ -n "$DISPLAY" ]; then exec mono PacketReplayApp.exe; else exec xvfb-run -a mono PacketReplayApp.exe; fi
    ;;
setup)
    out=PacketReplayAppSetupCustomAction/bin/Debug/net48
    cp $stub $out/
    rc=0
    if [ "$2" = /u ]; then
        # Mono の installutil は /u でも Install を呼ぶため、セットアップと同じく Uninstall を直接呼ぶ
        csharp -r:$out/PacketReplayAppSetupCustomAction.dll -r:System.Configuration.Install \
            -e 'new PacketReplayApp.SetupCustomActions.NpcapInstallAction().Uninstall(new System.Collections.Hashtable());' || rc=$?
    else
        mono /usr/lib/mono/4.5/installutil.exe $out/PacketReplayAppSetupCustomAction.dll || rc=$?
    fi
    cat "${TMPDIR:-/tmp}/PacketReplayApp_Setup.log"
    exit $rc
    ;;
*)
    echo "usage: $0 test|start|setup [/u]" >&2
    exit 2
    ;;
esac
