#!/usr/bin/env python3
"""Stand-in for the VALDEVEL web API (api/v2/print/...) and the Webkassa-like fiscal service behind
it, which can't be had here. One small HTTP server with real in-memory state: client sign-in and
tokens, stations, devices and their print jobs, cashboxes with shifts, checks and Z reports.
Besides the paths VALDEVEL Print calls, two stub-only calls feed jobs as a store's handheld or till
would: POST /stub/print-jobs {kind, deviceId, payload} and POST /stub/receipts {kind, cashboxId,
payload}. Usage: python3 stubs/server.py [port]   (client id/secret: VALDEVEL_STUB_CLIENT /
VALDEVEL_STUB_SECRET, default demo / demo-secret). The whole state is kept in the file
VALDEVEL_STUB_STATE (default /tmp/valdevel-stub-state.json), loaded at start and saved after each
changing request, so a restart continues where it stopped; delete the file to start afresh."""
import json, os, re, secrets, sys, threading
from datetime import datetime, timedelta, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

CLIENT = os.environ.get("VALDEVEL_STUB_CLIENT", "demo")
SECRET = os.environ.get("VALDEVEL_STUB_SECRET", "demo-secret")
KZ = timezone(timedelta(hours=5))
lock = threading.Lock()
tokens = {}  # token -> station name
devices = {1: {"name": "ТСД торговый зал", "station": None}, 2: {"name": "ТСД склад", "station": None}}
jobs = {}  # print jobs by id
account = {"id": 1001, "mode": "WEBKASSA", "version": os.environ.get("VALDEVEL_STUB_APP_VERSION", "")}
cashboxes = {1: {"number": "SWK00000001", "rn": "010101234567", "station": None, "shifts": []},
             2: {"number": "SWK00000002", "rn": "010101234568", "station": None, "shifts": []}}
receipts = {}  # fiscal (WEBKASSA) and trade (TRADE) receipt jobs by id
STATE = os.environ.get("VALDEVEL_STUB_STATE", "/tmp/valdevel-stub-state.json")


def save():
    with open(STATE + ".tmp", "w", encoding="utf-8") as f:
        json.dump({"tokens": tokens, "devices": devices, "jobs": jobs, "account": account, "cashboxes": cashboxes,
                   "receipts": receipts}, f, ensure_ascii=False, default=datetime.isoformat)
    os.replace(STATE + ".tmp", STATE)


def load():
    with open(STATE, encoding="utf-8") as f:
        state = json.load(f)
    tokens.update(state["tokens"])
    receipts.update(state["receipts"])
    account.update(state["account"], version=account["version"])
    for name, target in (("devices", devices), ("jobs", jobs), ("cashboxes", cashboxes)):  # JSON keeps int ids as strings
        target.clear()
        target.update({int(k): v for k, v in state[name].items()})
    for job in jobs.values():
        job["completedAt"] = job["completedAt"] and datetime.fromisoformat(job["completedAt"])


class Fail(Exception):
    def __init__(self, status, detail):
        super().__init__(detail)
        self.status, self.detail = status, detail


class KkmError(Exception):
    def __init__(self, code, text):
        super().__init__(text)
        self.code, self.text = code, text


def stamp(moment=None):
    return (moment or datetime.now(KZ)).strftime("%d.%m.%Y %H:%M:%S")


def money(value):
    return int(value) if float(value) == int(value) else round(float(value), 2)


def total(payload):
    return money(sum(float(p.get("Sum", 0)) for p in payload.get("Payments", [])))


# ---- print jobs ----

def station_devices(station):
    return [i for i, d in devices.items() if d["station"] == station]


def settings(station, body, method):
    if method == "PUT":
        chosen = [int(i) for i in body.get("devices", [])]
        busy = [devices[i]["name"] for i in chosen if i in devices and devices[i]["station"] not in (None, station)]
        if busy:
            raise Fail(409, "Устройство уже выбрано на другом рабочем месте: " + ", ".join(busy))
        name = str(body.get("name") or station)
        for token, value in tokens.items():
            if value == station:
                tokens[token] = name
        for box in cashboxes.values():
            box["station"] = name if box["station"] == station else box["station"]
        for i, device in devices.items():
            device["station"] = name if i in chosen else None if device["station"] in (station, name) else device["station"]
        station = name
    return {"devices": [{"id": i, "name": d["name"], "selected": d["station"] == station,
                         "available": d["station"] in (None, station), "usedBy": "" if d["station"] in (None, station) else d["station"]}
                        for i, d in devices.items()]}


def claim(station):
    mine = station_devices(station)
    job = next((j for j in sorted(jobs.values(), key=lambda j: j["id"]) if j["status"] == "QUEUED" and j["deviceId"] in mine), None)
    if job is None:
        return {"job": None}
    job.update(status="CLAIMED", station=station, message="")
    return {"job": {"id": job["id"], "kind": job["kind"], "payload": job["payload"]}}


def job_result(station, job_id, body):
    job = jobs.get(job_id)
    if job is None:
        raise Fail(404, "Задание не найдено")
    if job["status"] != "CLAIMED" or job["station"] != station:
        raise Fail(409, "Задание не ожидает результата")
    if body.get("status") not in ("SPOOLED", "UNCERTAIN"):
        raise Fail(400, "Неизвестный результат печати")
    job.update(status=body["status"], message=str(body.get("message") or ""), completedAt=datetime.now(timezone.utc))
    return {"ok": True}


def retry(station, job_id):
    job = jobs.get(job_id)
    if job is None or job["deviceId"] not in station_devices(station):
        raise Fail(404, "Задание не найдено")
    if job["status"] not in ("UNCERTAIN", "CLAIMED"):
        raise Fail(409, "Повторить можно только прерванную печать")
    job.update(status="QUEUED", station=None, message="")
    return {"ok": True}


def statistics(station, days):
    since = datetime.now(timezone.utc) - timedelta(days=days)
    mine = [j for j in jobs.values() if j["deviceId"] in station_devices(station)]
    counts = {k: sum(1 for j in mine if j["kind"] == k and j["status"] == "SPOOLED" and j["completedAt"] >= since)
              for k in ("LABEL", "PRICE_TAG", "PROMO_TAG")}
    return {"counts": counts, "pending": sum(1 for j in mine if j["status"] in ("QUEUED", "CLAIMED")),
            "attention": sum(1 for j in mine if j["status"] == "UNCERTAIN")}


# ---- receipt jobs and the fiscal service ----

def own_cashbox(station, box_id):
    box = cashboxes.get(box_id)
    if box is None:
        raise Fail(404, "Касса не найдена")
    if box["station"] != station:
        raise Fail(403, "Касса не привязана к этому рабочему месту")
    return box


def bind(station, box_id, on):
    box = cashboxes.get(box_id)
    if box is None:
        raise Fail(404, "Касса не найдена")
    if on:
        if box["station"] not in (None, station):
            raise Fail(409, "Касса используется на рабочем месте " + box["station"])
        for other in cashboxes.values():
            if other["station"] == station:
                other["station"] = None
        box["station"] = station
    elif box["station"] == station:
        box["station"] = None
    return {"ok": True}


def webkassa(station):
    return {"accountId": account["id"], "receiptMode": account["mode"],
            "items": [{"id": i, "number": b["number"], "available": b["station"] in (None, station),
                       "usedBy": "" if b["station"] in (None, station) else b["station"], "selected": b["station"] == station}
                      for i, b in cashboxes.items()]}


def receipt_jobs(station, kind):
    items = []
    for r in receipts.values():
        if r["kind"] != kind or r["saved"]:
            continue
        if kind == "TRADE":
            items.append({"id": r["id"], "payload": r["payload"]})
        elif cashboxes[r["cashboxId"]]["station"] == station:
            items.append({"id": r["id"], "cashboxId": r["cashboxId"], "number": cashboxes[r["cashboxId"]]["number"],
                          "payload": r["payload"], "attemptShift": r["attempts"][-1] if r["attempts"] else None,
                          "attemptShifts": r["attempts"]})
    return {"items": items}


def receipt_of(kind, job_id):
    r = receipts.get(job_id)
    if r is None or r["kind"] != kind:
        raise Fail(404, "Чек не найден")
    return r


def new_receipt(kind, box_id, payload):
    if kind not in ("WEBKASSA", "TRADE"):
        raise Fail(400, "Неизвестный вид чека")
    if kind == "WEBKASSA" and box_id not in cashboxes:
        raise Fail(404, "Касса не найдена")
    if not payload.get("Positions") or not payload.get("Payments"):
        raise Fail(400, "В чеке нет позиций или оплат")
    payload.setdefault("OperationType", 2)
    r = {"id": secrets.token_hex(16), "kind": kind, "cashboxId": box_id if kind == "WEBKASSA" else 0,
         "payload": payload, "attempts": [], "saved": False, "returnId": ""}
    receipts[r["id"]] = r
    return r


def make_return(station, kind, job_id, body):
    r = receipt_of(kind, job_id)
    if kind == "WEBKASSA":
        own_cashbox(station, r["cashboxId"])
    if r["returnId"]:
        raise Fail(409, "Возврат этого чека уже создан")
    payload = json.loads(json.dumps(body.get("payload") or r["payload"]))
    payload["OperationType"] = 3
    if body.get("basis"):
        payload["ReturnBasisDetails"] = body["basis"]
    r["returnId"] = new_receipt(kind, r["cashboxId"], payload)["id"]
    return {"id": r["returnId"]}


def open_shift(box):
    return next((s for s in box["shifts"] if not s["CloseDate"]), None)


def find_check(box, job_id):
    return next(((s, s["checks"][job_id]) for s in box["shifts"] if job_id in s["checks"]), (None, None))


def fiscal_check(box, job_id):
    if job_id not in receipts:
        raise KkmError(2, "Неизвестный чек")
    if find_check(box, job_id)[1] is not None:
        raise KkmError(14, "Операция с этим внешним номером уже выполнена")
    shift = open_shift(box)
    if shift is None:
        shift = {"ShiftNumber": len(box["shifts"]) + 1, "OpenDate": stamp(), "CloseDate": "", "checks": {}}
        box["shifts"].append(shift)
    payload = receipts[job_id]["payload"]
    number = sum(len(s["checks"]) for s in box["shifts"]) + 1
    check = {"CheckNumber": f"{box['number'][-4:]}{number:06d}", "DateTime": stamp(), "OfflineMode": False,
             "Cashbox": {"UniqueNumber": box["number"], "RegistrationNumber": box["rn"]}, "ShiftNumber": shift["ShiftNumber"],
             "Total": total(payload), "OperationType": payload.get("OperationType", 2), "payload": payload}
    shift["checks"][job_id] = check
    return {k: v for k, v in check.items() if k != "payload"}


def check_lines(box, check, width):
    payload, lines = check["payload"], []
    def add(text, kind=0, bold=False):
        lines.append({"Order": len(lines), "Type": kind, "Value": text, "Style": 1 if bold else 0})
    def pair(left, right):
        add(left + " " * max(1, width - len(left) - len(right)) + right)
    add(payload.get("Seller") or "ТОО VALDEVEL Market", bold=True)
    pair("ЗНК " + box["number"], "РНМ " + box["rn"])
    pair("Смена №" + str(check["ShiftNumber"]), "Чек №" + check["CheckNumber"])
    add("ВОЗВРАТ ПРОДАЖИ" if check["OperationType"] == 3 else "ПРОДАЖА", bold=True)
    add("-" * width)
    for i, p in enumerate(payload.get("Positions", []), 1):
        add(f"{i}. {p.get('PositionName', '')}")
        pair(f"{money(p.get('Count', 1))} x {money(p.get('Price', 0))}", str(money(float(p.get("Count", 1)) * float(p.get("Price", 0)))))
    add("-" * width)
    pair("ИТОГО:", str(check["Total"]))
    for p in payload.get("Payments", []):
        pair("Картой:" if p.get("PaymentType") == 1 else "Наличными:", str(money(p.get("Sum", 0))))
    add(check["DateTime"])
    add(f"http://localhost/ticket?i={check['CheckNumber']}&f={box['rn']}&s={check['Total']}", kind=2)
    return lines


def sums(checks, operation):
    chosen = [c for c in checks if c["OperationType"] == operation]
    by_type = {}
    for c in chosen:
        for p in c["payload"].get("Payments", []):
            by_type[p.get("PaymentType", 0)] = by_type.get(p.get("PaymentType", 0), 0) + float(p.get("Sum", 0))
    return len(chosen), sum(c["Total"] for c in chosen), by_type


def z_report(box, shift):
    def section(operation):
        count, amount, by_type = sums(shift["checks"].values(), operation)
        return {"Count": count, "PaymentsByTypesApiModel": [{"Type": t, "Sum": money(s)} for t, s in sorted(by_type.items())],
                "Taken": money(amount), "Change": 0, "Discount": 0, "Markup": 0, "VAT": 0}
    def non_nullable(shifts):
        checks = [c for s in shifts for c in s["checks"].values()]
        return {"Sell": money(sums(checks, 2)[1]), "Buy": 0, "ReturnSell": money(sums(checks, 3)[1]), "ReturnBuy": 0}
    before = [s for s in box["shifts"] if s["ShiftNumber"] < shift["ShiftNumber"]]
    cash = sum((1 if c["OperationType"] == 2 else -1) * float(p.get("Sum", 0)) for c in shift["checks"].values()
               for p in c["payload"].get("Payments", []) if p.get("PaymentType", 0) == 0)
    return {"TaxPayerName": "ТОО VALDEVEL Market", "TaxPayerIN": "123456789012", "CashboxSN": box["number"], "CashboxRN": box["rn"],
            "CashboxIN": 1, "ReportNumber": shift["ReportNumber"], "ShiftNumber": shift["ShiftNumber"], "StartOn": shift["OpenDate"],
            "CloseOn": shift["CloseDate"], "CashierName": "Кассир", "Sell": section(2), "ReturnSell": section(3),
            "PutMoneySum": 0, "TakeMoneySum": 0, "SumInCashbox": money(cash), "DocumentCount": len(shift["checks"]),
            "StartNonNullable": non_nullable(before), "EndNonNullable": non_nullable(before + [shift]), "OfflineMode": False}


def fiscal_call(station, box_id, body):
    box = own_cashbox(station, box_id)
    args, action = body.get("args") or {}, body.get("action")
    if action == "cashboxes":
        return {"List": [{"UniqueNumber": b["number"], "RegistrationNumber": b["rn"],
                          "Shift": open_shift(b)["ShiftNumber"] if open_shift(b) else len(b["shifts"]) + 1} for b in cashboxes.values()]}
    if action == "check":
        return fiscal_check(box, body.get("jobId"))
    if action in ("lookup", "format"):
        shift, check = find_check(box, args.get("ExternalCheckNumber"))
        if action == "lookup":
            if not any(s["ShiftNumber"] == args.get("ShiftNumber") for s in box["shifts"]):
                raise KkmError(16, "Смена не найдена")
            if check is None or shift["ShiftNumber"] != args.get("ShiftNumber"):
                raise KkmError(15, "Чек не найден")
            return {"Number": check["CheckNumber"], "RegistratedOn": check["DateTime"], "Total": check["Total"],
                    "Cashbox": check["Cashbox"], "OfflineMode": False}
        if check is None:
            raise KkmError(15, "Чек не найден")
        return {"Lines": check_lines(box, check, 32 if args.get("PaperKind") == 3 else 48)}
    if action == "shifts":
        skip, take = int(args.get("Skip", 0)), int(args.get("Take", 50))
        return {"Total": len(box["shifts"]), "Shifts": [{"ShiftNumber": s["ShiftNumber"], "OpenDate": s["OpenDate"], "CloseDate": s["CloseDate"]}
                                                         for s in box["shifts"][skip:skip + take]]}
    if action == "close":
        shift = open_shift(box)
        if shift is None:
            raise KkmError(12, "Смена уже закрыта")
        shift["CloseDate"] = stamp()
        shift["ReportNumber"] = sum(1 for s in box["shifts"] if s["CloseDate"])
        return z_report(box, shift)
    if action == "zreport":
        shift = next((s for s in box["shifts"] if s["ShiftNumber"] == args.get("ShiftNumber")), None)
        if shift is None:
            raise KkmError(16, "Смена не найдена")
        if not shift["CloseDate"]:
            raise KkmError(13, "Смена ещё не закрыта")
        return z_report(box, shift)
    raise KkmError(1, "Неизвестная операция")


# ---- routing ----

def route(handler, method, path, query, body):
    if method == "POST" and path == "stub/print-jobs":
        if body.get("kind") not in ("LABEL", "PRICE_TAG", "PROMO_TAG") or int(body.get("deviceId", 0)) not in devices:
            raise Fail(400, "Укажите вид задания и устройство")
        job = {"id": len(jobs) + 1, "kind": body["kind"], "deviceId": int(body["deviceId"]), "status": "QUEUED", "message": "",
               "station": None, "completedAt": None, "payload": {k: str(v) for k, v in (body.get("payload") or {}).items()}}
        jobs[job["id"]] = job
        return {"id": job["id"]}
    if method == "POST" and path == "stub/receipts":
        return {"id": new_receipt(body.get("kind", "WEBKASSA"), int(body.get("cashboxId", 0)), body.get("payload") or {})["id"]}
    if method == "POST" and path == "print/login":
        if handler.headers.get("X-Client-ID") != CLIENT or handler.headers.get("X-Client-Secret") != SECRET:
            raise Fail(401, "Неверный логин или пароль")
        token = secrets.token_hex(24)
        tokens[token] = str(body.get("name") or "Рабочее место " + str(len(tokens) + 1))
        return {"token": token}
    auth = handler.headers.get("Authorization", "")
    station = tokens.get(auth[7:]) if auth.startswith("Bearer ") else None
    if station is None:
        raise Fail(401, "Требуется вход")
    if path == "print/settings" and method in ("GET", "PUT"):
        return settings(station, body, method)
    if method == "GET" and path == "print/jobs":
        mine = station_devices(station)
        return {"items": [{"id": j["id"], "kind": j["kind"], "status": j["status"], "message": j["message"], "payload": j["payload"]}
                          for j in sorted(jobs.values(), key=lambda j: -j["id"]) if j["deviceId"] in mine]}
    if method == "POST" and path == "print/claim":
        return claim(station)
    if method == "POST" and (m := re.fullmatch(r"print/jobs/(\d+)/(result|retry)", path)):
        return job_result(station, int(m[1]), body) if m[2] == "result" else retry(station, int(m[1]))
    if method == "GET" and path == "print/statistics":
        return statistics(station, int(query.get("days", ["7"])[0]))
    if method == "GET" and path == "print/app-version":
        return {"version": account["version"], "available": bool(account["version"])}
    if method == "POST" and path == "print/receipt-mode":
        if body.get("mode") not in ("WEBKASSA", "TRADE"):
            raise Fail(400, "Неизвестный режим чеков")
        account["mode"] = body["mode"]
        return {"mode": account["mode"]}
    if method == "GET" and path == "print/webkassa":
        return webkassa(station)
    if method == "POST" and path in ("print/webkassa/bind", "print/webkassa/unbind"):
        return bind(station, int(body.get("cashboxId", 0)), path.endswith("/bind"))
    if method == "GET" and path in ("print/webkassa/jobs", "print/trade-receipts/jobs"):
        return receipt_jobs(station, "TRADE" if "trade" in path else "WEBKASSA")
    if method == "POST" and (m := re.fullmatch(r"print/(webkassa|trade-receipts)/jobs/([0-9a-f]+)/(attempt|saved|return)", path)):
        kind = "WEBKASSA" if m[1] == "webkassa" else "TRADE"
        if m[3] == "return":
            return make_return(station, kind, m[2], body)
        r = receipt_of(kind, m[2])
        if kind == "WEBKASSA":
            own_cashbox(station, r["cashboxId"])
        if m[3] == "saved":
            r["saved"] = True
            return {"ok": True}
        if kind != "WEBKASSA":
            raise Fail(404, "Чек не найден")
        shift = int(body.get("shift", 0))
        if shift not in r["attempts"]:
            r["attempts"].append(shift)
        return {"shift": shift, "shifts": r["attempts"]}
    if method == "POST" and (m := re.fullmatch(r"print/webkassa/(\d+)/call", path)):
        try:
            return {"Data": fiscal_call(station, int(m[1]), body), "Errors": []}
        except KkmError as e:
            return {"Errors": [{"Code": e.code, "Text": e.text}]}
    raise Fail(404, "Нет такого метода")


class Handler(BaseHTTPRequestHandler):
    def handle_any(self, method):
        url = urlsplit(self.path)
        match = re.search(r"/((?:print|stub)/.*)$", url.path)
        try:
            length = int(self.headers.get("Content-Length") or 0)
            body = json.loads(self.rfile.read(length) or b"{}") if length else {}
            with lock:
                reply, status = route(self, method, match[1] if match else "", parse_qs(url.query), body or {}), 200
                if method != "GET":
                    save()
        except Fail as e:
            reply, status = {"detail": e.detail}, e.status
        except (ValueError, KeyError, TypeError, AttributeError) as e:
            reply, status = {"detail": "Некорректный запрос: " + str(e)}, 400
        data = json.dumps(reply, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        # Each connection serves one request; saying so keeps Mono's client from sending the next
        # request on it while it closes.
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self): self.handle_any("GET")
    def do_POST(self): self.handle_any("POST")
    def do_PUT(self): self.handle_any("PUT")
    def log_message(self, *args): pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    if os.path.exists(STATE):
        load()
    print(f"VALDEVEL API stand-in on http://127.0.0.1:{port}/api/v2/", flush=True)
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
