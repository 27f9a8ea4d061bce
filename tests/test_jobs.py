import os, shutil, socket, subprocess, sys, time
from pathlib import Path

import pytest

ROOT = Path(__file__).resolve().parent.parent
STUBS = ROOT / "stubs"

AGENT_WITH_LISTINGS = """NrdsID: 100200300
FullName: Ann Able
Office: Able Realty
NumberOfListings: 3
listing_id: 3001
address: 12 Oak St
price: 250000
remarks: Big yard<br/>Seller says "as is"
listing_id: 3002
address: 40 Elm Ave
price: 310000
remarks: Corner lot
listing_id: 3003
address: 7 Pine Rd
price: 199000
remarks: New roof
"""
AGENT_WITHOUT_LISTINGS = """NrdsID: 100200301
FullName: Bob Baker
Office: Baker Homes
NumberOfListings: 0
"""
AGENT_WITHOUT_ID = """NrdsID: 100200302
FullName: Cal "Cee" Cole
Office: Cole & Co<br/>Suite 2
NumberOfListings: 1
"""


@pytest.fixture
def prog(tmp_path):
    """The built program in a folder of its own, and a pages folder with an older and a newer page."""
    exe = tmp_path / "exe"
    outputs = ("ready", "nolistings", "noid")
    shutil.copytree(ROOT / "bin" / "Debug" / "net48", exe, ignore=shutil.ignore_patterns(*outputs))
    for name in outputs:
        (exe / name).mkdir()
    pages = tmp_path / "pages"
    (pages / "done").mkdir(parents=True)
    shutil.copy(STUBS / "page.txt", pages / "page.txt")
    os.utime(pages / "page.txt", (time.time() - 3600,) * 2)
    shutil.copy(STUBS / "page.txt", pages / "newer.txt")

    def run(max_pagesize=None):
        with socket.socket() as s:
            s.bind(("127.0.0.1", 0))
            port = s.getsockname()[1]
        args = [sys.executable, str(STUBS / "listings_server.py"), str(port), str(STUBS / "listings.json")]
        server = subprocess.Popen(args + ([str(max_pagesize)] if max_pagesize else []), stderr=subprocess.DEVNULL)
        try:
            for _ in range(100):
                try:
                    socket.create_connection(("127.0.0.1", port)).close()
                    break
                except OSError:
                    time.sleep(0.05)
            env = dict(os.environ, MONO_IOMAP="all", http_proxy=f"http://127.0.0.1:{port}")
            return subprocess.run(["mono", str(exe / "Program.exe"), str(pages)], env=env,
                                  capture_output=True, text=True, timeout=120)
        finally:
            server.kill()
            server.wait()

    return exe, pages, run


def test_run_files_each_agent_and_moves_the_older_page(prog):
    exe, pages, run = prog
    assert run().returncode == 0
    assert (exe / "ready" / "170012.txt").read_text() == AGENT_WITH_LISTINGS
    assert (exe / "nolistings" / "234567.txt").read_text() == AGENT_WITHOUT_LISTINGS
    assert (exe / "noid" / "100200302.txt").read_text() == AGENT_WITHOUT_ID
    assert sorted(p.name for p in pages.iterdir()) == ["done", "newer.txt"]
    assert [p.name for p in (pages / "done").iterdir()] == ["page.txt"]


def test_second_run_skips_agents_already_filed(prog):
    exe, pages, run = prog
    assert run().returncode == 0
    filed = [exe / "ready" / "170012.txt", exe / "nolistings" / "234567.txt", exe / "noid" / "100200302.txt"]
    for f in filed:
        f.write_text("filed before")
    (pages / "done" / "page.txt").rename(pages / "page.txt")
    out = run().stdout
    for line in ("PREEXISTED: 100200300", "PREEXISTED: 100200301", "PREEXISTED: No ID: 100200302"):
        assert line in out.splitlines()
    assert all(f.read_text() == "filed before" for f in filed)
    assert (pages / "done" / "page.txt").exists()


def test_refused_large_page_is_fetched_again_at_size_50(prog):
    # The site id 170012 holds "700": the retry must change the page size alone, not the agent id.
    exe, pages, run = prog
    assert run(max_pagesize=50).returncode == 0
    assert (exe / "ready" / "170012.txt").read_text() == AGENT_WITH_LISTINGS


def test_failed_retry_ends_the_run_and_leaves_the_page(prog):
    exe, pages, run = prog
    assert run(max_pagesize=10).returncode != 0
    assert (pages / "page.txt").exists()
    assert not any((exe / "ready").iterdir()) and not any((pages / "done").iterdir())
