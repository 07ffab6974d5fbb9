-- المخطط الأول: كل جدول يقرؤه المحمِّل ويكتبه المخزن، شركة واحدة في القاعدة.
-- الأوقات timestamptz فتعود بالتوقيت العالمي، والمبالغ والكميات numeric بلا تقريب.

create table company_settings (
    company_id            text    primary key,
    base_currency         text    not null,
    prepublication_policy text    not null,
    default_vat_rate      numeric not null,
    company_name          text,
    branch_id             text,
    country_code          text
);

create table currencies (
    code     text     primary key,
    decimals smallint not null
);

create table company_profile (
    company_id          text    primary key,
    name                text    not null,
    legal_name          text,
    tax_number          text,
    commercial_register text,
    address             text,
    phone               text,
    email               text,
    website             text,
    print_footer        text,
    show_signatures     boolean not null default true,
    english_name        text,
    bilingual_names     boolean not null default false,
    print_style         text,
    logo                text
);

create table users (
    user_id       text        primary key,
    display_name  text        not null,
    password_hash text        not null,
    is_active     boolean     not null,
    created_at    timestamptz not null,
    is_admin      boolean     not null default false,
    permissions   int         not null default 0,
    language      text        not null,
    warehouse_id  text,
    updated_by    text,
    updated_at    timestamptz
);

-- الحساب الأب يُكتب قبل أبنائه، والمحذوف يُحذف آخر الحفظ.
create table accounts (
    code        text    primary key,
    name        text    not null,
    type        text    not null,
    is_postable boolean not null,
    parent_code text    references accounts (code),
    name_en     text
);

create table account_mappings (
    role         text primary key,
    account_code text not null
);

create table fiscal_periods (
    year      int     not null,
    month     int     not null,
    is_closed boolean not null,
    primary key (year, month)
);

create table document_types (
    code                  text    primary key,
    name                  text    not null,
    number_prefix         text    not null,
    accounting_event_type text,
    requires_approval     boolean not null
);

create table parties (
    code       text    primary key,
    name       text    not null,
    roles      int     not null,
    tax_number text,
    phone      text,
    email      text,
    address    text,
    is_active  boolean not null,
    name_en    text
);

create table stock_items (
    id              text    primary key,
    name            text    not null,
    kind            text    not null,
    edition_id      text,
    unit            text,
    sale_price      numeric,
    isbn            text,
    is_active       boolean not null,
    name_en         text,
    carton_quantity int
);

create table stock_locations (
    id         text primary key,
    name       text not null,
    kind       text not null,
    partner_id text,
    name_en    text
);

create table item_bins (
    location_id text not null,
    item_id     text not null,
    bin         text not null,
    primary key (location_id, item_id)
);

create table books (
    id          text    primary key,
    title       text    not null,
    author_code text,
    language    text,
    notes       text,
    is_active   boolean not null,
    title_en    text
);

create table editions (
    id            text primary key,
    book_id       text not null references books (id),
    name          text not null,
    isbn          text,
    print_run     int  not null,
    stock_item_id text not null,
    name_en       text
);

create table author_contracts (
    id           text    primary key,
    author_code  text    not null,
    book_id      text,
    kind         text    not null,
    royalty_rate numeric not null,
    lump_sum     numeric not null,
    signed_on    date,
    notes        text,
    is_active    boolean not null
);

create table budget_lines (
    account_code text    not null,
    year         int     not null,
    month        int     not null,
    amount       numeric not null,
    primary key (account_code, year, month)
);

create table journal_entries (
    number          bigint      primary key,
    entry_date      date        not null,
    currency        text        not null,
    source_type     text,
    source_id       text,
    document_number text,
    description     text        not null,
    reversal_of     bigint,
    line_count      int         not null,
    total_debit     numeric     not null,
    posted_by       text        not null,
    posted_at       timestamptz not null,
    status          text        not null,
    revision        int         not null
);

create table journal_lines (
    entry_number bigint  not null references journal_entries (number),
    line_no      int     not null,
    account_code text    not null,
    side         char(1) not null,
    amount       numeric not null,
    description  text,
    party_code   text,
    primary key (entry_number, line_no)
);

create table journal_revisions (
    entry_number         bigint      not null references journal_entries (number),
    revision             int         not null,
    kind                 text        not null,
    previous_description text        not null,
    previous_line_count  int         not null,
    reason               text,
    by_user              text        not null,
    at_utc               timestamptz not null,
    requested_by         text,
    primary key (entry_number, revision)
);

create table journal_revision_lines (
    entry_number bigint  not null,
    revision     int     not null,
    line_no      int     not null,
    account_code text    not null,
    side         char(1) not null,
    amount       numeric not null,
    description  text,
    party_code   text,
    primary key (entry_number, revision, line_no),
    foreign key (entry_number, revision) references journal_revisions (entry_number, revision)
);

create table journal_requests (
    id            bigint      primary key,
    entry_number  bigint      not null,
    kind          text        not null,
    description   text,
    line_count    int         not null,
    reason        text        not null,
    requested_by  text        not null,
    requested_at  timestamptz not null,
    status        text        not null,
    decided_by    text,
    decided_at    timestamptz,
    reject_reason text
);

create table journal_request_lines (
    request_id   bigint  not null references journal_requests (id),
    line_no      int     not null,
    account_code text    not null,
    side         char(1) not null,
    amount       numeric not null,
    description  text,
    party_code   text,
    primary key (request_id, line_no)
);

create table documents (
    id                   text        primary key,
    type_code            text        not null,
    number               text,
    doc_date             date        not null,
    company_id           text        not null,
    branch_id            text        not null,
    partner_id           text,
    currency             text        not null,
    status               text        not null,
    journal_entry_number bigint      references journal_entries (number),
    line_count           int         not null,
    created_by           text        not null,
    created_at           timestamptz not null,
    approved_by          text,
    approved_at          timestamptz,
    posted_by            text,
    posted_at            timestamptz,
    cancelled_by         text,
    cancelled_at         timestamptz,
    valid_until          date,
    edition_id           text,
    notes                text,
    location_id          text,
    tax_adjustment       numeric     not null default 0
);

create table document_lines (
    document_id  text    not null references documents (id),
    line_no      int     not null,
    item_id      text,
    quantity     numeric not null,
    unit_price   numeric not null,
    discount     numeric not null,
    tax_rate     numeric not null,
    tax_category text    not null,
    primary key (document_id, line_no)
);

create table document_references (
    document_id   text not null references documents (id),
    referenced_id text not null,
    primary key (document_id, referenced_id)
);

create table pos_devices (
    id               text    primary key,
    name             text    not null,
    warehouse_id     text    not null,
    treasury_account text    not null,
    card_account     text,
    is_active        boolean not null
);

-- صف واحد لا غير.
create table pos_settings (
    id                 int     primary key check (id = 1),
    receipt_width      int     not null,
    prices_include_tax boolean not null,
    tax_category       text    not null,
    discount_limit     numeric
);

create table pos_shifts (
    id           text        primary key,
    device_id    text        not null,
    opened_at    timestamptz not null,
    opened_by    text        not null,
    opening_cash numeric     not null,
    synced_at    timestamptz not null,
    closed_at    timestamptz,
    counted_cash numeric,
    invoice_id   text
);

create table pos_receipts (
    number         text        primary key,
    shift_id       text        not null,
    device_id      text        not null,
    at_utc         timestamptz not null,
    kind           text        not null,
    return_of      text,
    cash           numeric     not null,
    card           numeric     not null,
    cashier        text        not null,
    customer_name  text,
    customer_phone text,
    document_id    text
);

create table pos_receipt_lines (
    receipt_number text    not null references pos_receipts (number),
    line_no        int     not null,
    item_id        text    not null,
    quantity       numeric not null,
    unit_price     numeric not null,
    discount       numeric not null,
    primary key (receipt_number, line_no)
);

create table item_covers (
    item_id     text        primary key,
    url         text        not null,
    sha256      text        not null,
    bytes       int         not null,
    uploaded_by text        not null,
    uploaded_at timestamptz not null
);

create table numbering_counters (
    company_id  text not null,
    branch_id   text not null,
    type_code   text not null,
    year        int  not null,
    last_number int  not null,
    primary key (company_id, branch_id, type_code, year)
);

create table numbering_patterns (
    company_id text not null,
    type_code  text not null,
    template   text not null,
    primary key (company_id, type_code)
);

create table stock_moves (
    seq          bigint      primary key,
    move_date    date        not null,
    item_id      text        not null,
    location_id  text        not null,
    quantity_in  numeric     not null,
    quantity_out numeric     not null,
    value        numeric     not null,
    source_type  text,
    source_id    text,
    description  text,
    recorded_by  text        not null,
    recorded_at  timestamptz not null
);

create table item_totals (
    item_id  text    primary key,
    quantity numeric not null,
    value    numeric not null
);

create table audit_events (
    sequence    bigint      primary key,
    user_id     text        not null,
    at_utc      timestamptz not null,
    action      text        not null,
    target_type text        not null,
    target_id   text,
    detail      text
);
